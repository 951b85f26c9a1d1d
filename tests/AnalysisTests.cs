/*
 * Checks what Instance and Database return to the analysis screens when given a BackgroundWorker
 * that reports progress and a null second argument. The results are a DataSet of databases related
 * to their details and files, per-table statistics with summaries and formatted sizes, and
 * business objects with main and detail row counts and date ranges. One test renames a detail
 * table and restores it in a finally block, so the tests rely on StandIn.cs turning off test
 * parallelization.
 */
using System.ComponentModel;
using System.Data;
using System.Linq;
using Xunit;

namespace U8DBTool.Tests
{
    /// <summary>The database overview, table statistics and business objects, through the worker overloads the analysis screens call, against the stand-in.</summary>
    public class AnalysisTests
    {
        /// <summary>
        /// xUnit builds a new test class instance for each test, so every test gets its own worker
        /// and Database.
        /// </summary>
        private readonly BackgroundWorker _worker = new BackgroundWorker { WorkerReportsProgress = true };
        private readonly Database _database = new Database(StandIn.SampleDatabase, StandIn.ConnectionString);

        [Fact]
        public void OverviewNestsDetailAndFileRowsUnderEachDatabase()
        {
            DataSet overview = new Instance(StandIn.ConnectionString).GetDatabaseDetail(_worker, null);

            // The three tables come in a fixed order: databases first, then detail rows, then file
            // rows.
            Assert.Equal(new[] { "Databases", "DatabaseDetail", "DatabaseFileDetail" }, overview.Tables.Cast<DataTable>().Select(t => t.TableName));
            // Select takes a DataTable filter expression, so the name is quoted inside it. Single
            // fails if the sample database is listed zero times or more than once.
            DataRow sample = overview.Tables["Databases"].Select("数据库 = '" + StandIn.SampleDatabase + "'").Single();
            // re1 links a database row to its detail row, and re2 links a detail row to its file
            // rows, so file rows sit two levels below the database.
            DataRow detail = sample.GetChildRows("re1").Single();
            Assert.Matches(@"^\d+\.\d\d MB$", (string)detail["数据库空间"]);
            Assert.Equal(new[] { "data only", "log only" }, detail.GetChildRows("re2").Select(r => (string)r["Usage"]));
        }

        [Fact]
        public void TableStatisticsCountRowsWithSummariesUnderUfmodel()
        {
            DataTable tables = _database.GetTables(_worker, null);

            // Rows are sorted by name, so the asserts do not depend on the order in which
            // GetTables returns them.
            DataRow[] rows = tables.Rows.Cast<DataRow>().OrderBy(r => (string)r["表名"]).ToArray();
            Assert.Equal(new[] { "inventory", "so_sodetails", "so_somain" }, rows.Select(r => (string)r["表名"]));
            Assert.Equal(new[] { 4, 5, 3 }, rows.Select(r => (int)r["记录数"]));
            Assert.Equal(new[] { "存货档案", "销售订单子表", "销售订单主表" }, rows.Select(r => (string)r["摘要"]));
            // Reserved space holds the table's data and its indexes.
            Assert.All(rows, r => Assert.True(Kb(r["保留空间"]) >= Kb(r["数据空间"]) + Kb(r["索引数据空间"])));
        }

        /// <summary>
        /// Turns a size such as "128 KB" into 128. A value with decimals or another unit would make
        /// int.Parse throw.
        /// </summary>
        private static int Kb(object space)
        {
            return int.Parse(((string)space).Replace(" KB", ""));
        }

        [Fact]
        public void BusinessObjectsCountMainAndDetailRowsAndCutTheirDates()
        {
            DataTable objects = _database.GetU8Tables(_worker, null);

            DataRow order = objects.Rows[0];
            // Each business object row starts with a sequence number, name, main row count, detail
            // row count, and the first and last dates cut to yyyy-MM-dd.
            Assert.Equal(new object[] { 1, "销售订单", 3, 5, "2024-01-05", "2024-03-28" }, order.ItemArray.Take(6));
            // An object with no detail rows gets 0 as its detail count and empty strings for both
            // dates.
            Assert.Equal(new object[] { 2, "存货档案", 4, 0, "", "" }, objects.Rows[1].ItemArray.Take(6));
        }

        [Fact]
        public void BusinessObjectWithoutItsDetailTableIsLeftOut()
        {
            // After the rename, the sales order has no detail table, so GetU8Tables drops it and
            // only the inventory object remains. The finally block renames the table back for
            // later tests.
            _database.ExecuteSql("ALTER TABLE so_sodetails RENAME TO so_sodetails_away");
            try
            {
                DataTable objects = _database.GetU8Tables(_worker, null);

                Assert.Equal(new object[] { 2, "存货档案" }, objects.Rows.Cast<DataRow>().Single().ItemArray.Take(2));
            }
            finally
            {
                _database.ExecuteSql("ALTER TABLE so_sodetails_away RENAME TO so_sodetails");
            }
        }
    }
}
