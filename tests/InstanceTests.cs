/*
 * Runs Instance's server-wide queries against StandIn.ConnectionString and checks their columns,
 * value formats and rows. The blocking test opens two more connections on the sample database. One
 * holds a row lock in an open transaction while a background thread's update waits on the same
 * row. The test polls until both sessions appear, then rolls back so the waiting thread can finish
 * and be joined.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using Xunit;

namespace U8DBTool.Tests
{
    /// <summary>Databases, their properties, sessions, blocking and statements, through Instance as the forms call it, against the stand-in.</summary>
    public class InstanceTests
    {
        private readonly Instance _instance = new Instance(StandIn.ConnectionString);

        [Fact]
        public void DatabaseListHoldsTheSampleDatabase()
        {
            DataTable databases = _instance.GetAllDatabase();

            Assert.Equal(new[] { "数据库", "数据库 ID" }, databases.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Contains(databases.Rows.Cast<DataRow>(), r => (string)r[0] == StandIn.SampleDatabase && (int)r[1] > 0);
        }

        [Fact]
        public void PropertiesGiveSpaceLogAndBothFiles()
        {
            DataTable properties = _instance.GetDBProperty(StandIn.SampleDatabase);

            // Properties come back as name/value rows. A lookup keeps names that repeat once per
            // file, such as Usage and FileGroup, in row order.
            ILookup<string, string> values = properties.Rows.Cast<DataRow>().ToLookup(r => (string)r[0], r => (string)r[1]);
            Assert.Equal(StandIn.SampleDatabase, values["数据库"].Single());
            Assert.Matches(@"^\d+\.\d\d MB$", values["数据库空间"].Single());
            Assert.Matches(@"^\d+ KB$", values["数据已使用空间"].Single());
            // The log size has no space before MB, unlike the database size above.
            Assert.Matches(@"^\d+\.\d\dMB$", values["日志空间"].Single());
            Assert.Equal(new[] { "data only", "log only" }, values["Usage"]);
            // The log file has no file group and reports the text NULL. A DBNull value would make
            // the string cast throw.
            Assert.Equal(new[] { "PRIMARY", "NULL" }, values["FileGroup"]);
        }

        [Fact]
        public void ProcessListHoldsTheCallersOwnSession()
        {
            DataTable processes = _instance.GetAllProcesses();

            Assert.Equal("SPID", processes.Columns[0].ColumnName);
            // The test's own connection logs into master as sa, so that session must be in the
            // list.
            Assert.Contains(processes.Rows.Cast<DataRow>(), r => (string)r["DBName"] == "master" && (string)r["Login"] == "sa");
        }

        [Fact]
        public void BlockedSessionComesWithItsBlockerAndTheBlockersStatement()
        {
            // Both connections run this same no-op update on one row, so the second must wait for
            // the first one's row lock.
            const string update = "UPDATE inventory SET cinvname = cinvname WHERE cinvcode = 'I004'";
            using (SqlConnection blocker = Open())
            using (SqlConnection waiter = Open())
            {
                int blockerId = SessionId(blocker);
                int waiterId = SessionId(waiter);
                // The transaction is left open, so the lock stays held until the ROLLBACK in the
                // finally block.
                new SqlCommand("BEGIN TRANSACTION; " + update, blocker).ExecuteNonQuery();
                // The waiter runs on its own thread because its ExecuteNonQuery does not return
                // while the lock is held.
                Thread waiting = new Thread(() => new SqlCommand(update, waiter).ExecuteNonQuery());
                waiting.Start();
                try
                {
                    DataSet blocked = null;
                    // Polls every 100 ms, up to 50 times, until both sessions are listed. If they
                    // never are, the asserts below fail instead of waiting forever.
                    for (int i = 0; i < 50 && (blocked == null || blocked.Tables[0].Rows.Count < 2); i++)
                    {
                        Thread.Sleep(100);
                        blocked = _instance.GetBlockedProcess();
                    }

                    DataRow[] rows = blocked.Tables[0].Rows.Cast<DataRow>().ToArray();
                    // The head blocker comes first, with blocker id 0, followed by the waiter
                    // pointing at it.
                    Assert.Equal(new[] { blockerId, waiterId }, rows.Select(r => (int)r["进程 ID"]));
                    Assert.Equal(new[] { 0, blockerId }, rows.Select(r => (int)r["阻塞进程 ID"]));
                    // The blocker's host stands beside the waiter; a head blocker has none.
                    Assert.Equal(new[] { DBNull.Value, rows[0]["客户端名称"] }, rows.Select(r => r["引起阻塞的客户端名称"]));
                    // The second table holds the blocker's statement: column 3 is its session id
                    // and column 2 its text.
                    DataRow statement = blocked.Tables[1].Rows.Cast<DataRow>().Single();
                    Assert.Equal(blockerId, (int)statement[3]);
                    Assert.Contains(update, (string)statement[2]);
                    Assert.Contains(update, _instance.GetProcessSql(blockerId));
                }
                finally
                {
                    // Rolling back releases the lock, which lets the waiting update complete so
                    // that Join returns.
                    new SqlCommand("ROLLBACK", blocker).ExecuteNonQuery();
                    waiting.Join();
                }
            }
        }

        [Fact]
        public void MissingDatabaseFailsWithTheServersMessage()
        {
            // A database name the server does not know raises SqlException carrying the server's
            // message, instead of returning an empty table.
            SqlException error = Assert.Throws<SqlException>(() => _instance.GetDBProperty("NO_SUCH_DB"));

            Assert.Contains("NO_SUCH_DB", error.Message);
        }

        [Fact]
        public void UnknownSessionHasNoStatement()
        {
            // A session id that no session has yields an empty string, not null and not an
            // exception.
            Assert.Equal("", _instance.GetProcessSql(int.MaxValue));
        }

        private static SqlConnection Open()
        {
            SqlConnection connection = new SqlConnection(StandIn.ConnectionString);
            connection.Open();
            // Each extra connection moves to the sample database, where the inventory table lives.
            connection.ChangeDatabase(StandIn.SampleDatabase);
            return connection;
        }

        private static int SessionId(SqlConnection connection)
        {
            // Asks the server for the id of the session behind this connection, the same value the
            // blocked list reports as 进程 ID.
            return (int)new SqlCommand("SELECT pg_backend_pid()", connection).ExecuteScalar();
        }
    }
}
