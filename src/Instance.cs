/*
 * Gathers facts about one SQL Server instance into ADO.NET tables: the database list, space and
 * file details for each database, the process list, blocking chains and a session's last
 * statement. Each public method opens its own connection from the stored connection string and
 * closes it when done. GetDatabaseDetail joins GetAllDatabase and GetDBInfo into one DataSet
 * linked by database name. GetDBProperty runs GetDBInfo for a single database and turns the result
 * into name/value rows. Progress goes to a BackgroundWorker only after the worker overload of
 * GetDatabaseDetail has stored one.
 */
using System;
using System.ComponentModel;
using System.Data.SqlClient;
using System.Windows.Forms;
using System.Data;
using Infragistics.Win.UltraWinGrid;

namespace U8DBTool
{
    /// <summary>
    /// 数据库实例类，针对指定的数据库实例创建此类
    /// </summary>
    class Instance
    {
        /// <summary>
        /// Set only by GetDatabaseDetail(worker, e) and never cleared, so later calls on the same
        /// instance keep reporting to that worker; while null, ReportProgress does nothing.
        /// </summary>
        BackgroundWorker _worker=null;

        /// <summary>
        /// Used to open a new connection in every query method; the constructor stores it without
        /// checking it.
        /// </summary>
        private string _cnString="";

        /// <summary>
        /// 数据库实例的类的构造函数
        /// </summary>
        /// <param name="cnString">数据库连接字符串</param>
        public Instance(string cnString)
        {
            _cnString = cnString;
        }

        public DataTable GetAllDatabase()
        {
            using (SqlConnection cnn = new SqlConnection(_cnString ))
            {
                cnn.Open();
                // sysdatabases is read from master, so the connection is switched there whatever
                // database the connection string names.
                cnn.ChangeDatabase("master");

                DataTable dtDatabase  = new DataTable();
              
                SqlDataAdapter sda = new SqlDataAdapter();
                SqlCommand sqlCommand = cnn.CreateCommand();
                sqlCommand.CommandText = "SELECT [NAME] AS 数据库, DBID AS [数据库 ID] FROM SYSDATABASES WITH (NOLOCK) ORDER BY [NAME]";
                // GetDatabaseDetail finds this table by the name "Databases" when it builds its
                // relations, so the name and the 数据库 alias must stay as they are.
                dtDatabase.TableName = "Databases";

                sda.SelectCommand = sqlCommand;

                sda.Fill(dtDatabase);                
                return dtDatabase;
            }
            
        }
        public DataSet GetDatabaseDetail(BackgroundWorker worker, DoWorkEventArgs e)
        {
            // Stored before the work starts so that GetDBInfo's ReportProgress calls reach this
            // worker.
            _worker = worker;
            return GetDatabaseDetail();
        }

        public DataSet GetDatabaseDetail()
        {
            DataSet ds = new DataSet();
            DataTable dtDatabase = GetAllDatabase();
            // dt[0] is the "DatabaseDetail" table and dt[1] is "DatabaseFileDetail", in the order
            // GetDBInfo returns them.
            DataTable[] dt = GetDBInfo(dtDatabase);

            ds.Tables.Add(dtDatabase);
            ds.Tables.Add(dt[0]);
            ds.Tables.Add(dt[1]);

            // Each relation links rows by the 数据库 column; with default constraints the parent
            // column must hold unique values, and each child value must match a parent row.
            ds.Relations.Add("re1",ds.Tables["Databases"].Columns["数据库"],ds.Tables["DatabaseDetail"].Columns["数据库"]);
            ds.Relations.Add("re2", ds.Tables["DatabaseDetail"].Columns["数据库"], ds.Tables["DatabaseFileDetail"].Columns["数据库"]);

            return ds;
        }

        public DataTable GetDBProperty(string dbName)
        {
            // Result is a two-column name/value table: the space columns of one database, then the
            // file columns of its first two file rows.
            DataTable dt = new DataTable();

            dt.Columns.Add("属性名称", System.Type.GetType("System.String"));
            dt.Columns.Add("值", System.Type.GetType("System.String"));
            DataTable tableDB = new DataTable();
            tableDB.Columns.Add("数据库", System.Type.GetType("System.String"));

            // Builds a one-row list of databases so GetDBInfo handles a single database the same
            // way it handles the full list.
            DataRow dr = tableDB.NewRow();
            dr[0] = dbName;

            tableDB.Rows.Add(dr);

            DataTable[] dtDatabaseInfo = GetDBInfo(tableDB);

            foreach (DataColumn dc in dtDatabaseInfo[0].Columns)
            {
                dr = dt.NewRow();
                dr[0] = dc.ColumnName;
                // Reads row 0, so GetDBInfo must have added a space row for this database; if not,
                // indexing throws.
                dr[1] = dtDatabaseInfo[0].Rows[0][dc].ToString();
                dt.Rows.Add(dr);
            }

            foreach (DataColumn dc in dtDatabaseInfo[1].Columns)
            {
                // The database name is already listed among the space columns, so it is skipped
                // here and in the next loop.
                if (dc.ColumnName == "数据库")
                    continue;
                dr = dt.NewRow();
                dr[0] = dc.ColumnName;
                // Rows[0] and the next loop's Rows[1] are the first two file rows that sp_helpdb
                // returned; fewer than two rows makes the indexing throw.
                dr[1] = dtDatabaseInfo[1].Rows[0][dc].ToString();
                dt.Rows.Add(dr);
            }

            foreach (DataColumn dc in dtDatabaseInfo[1].Columns)
            {
                if (dc.ColumnName == "数据库")
                    continue;
                dr = dt.NewRow();
                dr[0] = dc.ColumnName;
                dr[1] = dtDatabaseInfo[1].Rows[1][dc].ToString();
                dt.Rows.Add(dr);
            }

            return dt;
        }

        /// <summary>
        /// 获取指定实例中全部数据库的信息列表
        /// </summary>
        /// <param name="tableDB">数据库信息列表表</param>
        /// <returns>数据库信息列表</returns>
        private DataTable[] GetDBInfo(DataTable tableDB)
        {
            // Builds both result tables itself, so they have the same columns even when no
            // database row is added; all space values are kept as text.
            DataTable dt=new DataTable();
            DataTable dtDBFileDetail = new DataTable();
            SqlDataAdapter sda = new SqlDataAdapter();

            dt.TableName = "DatabaseDetail";
            dt.Columns.Add("数据库", System.Type.GetType("System.String"));
            dt.Columns.Add("数据库空间", System.Type.GetType("System.String"));
            dt.Columns.Add("数据已使用空间", System.Type.GetType("System.String"));
            dt.Columns.Add("索引已使用空间", System.Type.GetType("System.String"));
            dt.Columns.Add("日志空间", System.Type.GetType("System.String"));
            dt.Columns.Add("日志已使用空间", System.Type.GetType("System.String"));
            dt.Columns.Add("未分配空间", System.Type.GetType("System.String"));
            dt.Columns.Add("保留空间", System.Type.GetType("System.String"));
            dt.Columns.Add("未使用空间", System.Type.GetType("System.String"));

            dtDBFileDetail.TableName = "DatabaseFileDetail";
            dtDBFileDetail.Columns.Add("数据库", System.Type.GetType("System.String"));
            dtDBFileDetail.Columns.Add("Name", System.Type.GetType("System.String"));
            dtDBFileDetail.Columns.Add("FileID", System.Type.GetType("System.Int32"));
            dtDBFileDetail.Columns.Add("FileName", System.Type.GetType("System.String"));
            dtDBFileDetail.Columns.Add("Usage", System.Type.GetType("System.String"));
            dtDBFileDetail.Columns.Add("Size", System.Type.GetType("System.String"));
            dtDBFileDetail.Columns.Add("FileGroup", System.Type.GetType("System.String"));
            dtDBFileDetail.Columns.Add("Growth", System.Type.GetType("System.String"));

            // Reports 0 before the first database, so a worker's progress starts from zero.
            ReportProgress(0);
            using (SqlConnection cnn = new SqlConnection(_cnString))
            {
                cnn.Open();
                for (int i = 0; i < tableDB.Rows.Count; i++)
                {
                    // One connection is reused, and each database becomes current in turn, so
                    // sp_spaceused and DB_NAME() in the batch act on that database.
                    cnn.ChangeDatabase(tableDB.Rows[i]["数据库"].ToString());
                    DataSet ds = new DataSet();
                    SqlCommand sqlCommand = cnn.CreateCommand();
                    sqlCommand.CommandTimeout = 600;
                    // The batch gives three result sets in order: sp_spaceused's size summary, its
                    // reserved/data/index/unused breakdown, and the log row for the current
                    // database. Example: a 10 MB log with 25 percent used gives 10.00 and 2.50.
                    sqlCommand.CommandText = @"SP_SPACEUSED;
CREATE TABLE #TRAN_LOG_SPACE_USAGE (DATABASE_NAME SYSNAME, LOG_SIZE_MB FLOAT, LOG_SPACE_USED FLOAT, STATUS INT); 
                                           INSERT INTO #TRAN_LOG_SPACE_USAGE EXEC('DBCC SQLPERF(LOGSPACE)') ; 

                                           SELECT CAST(LOG_SIZE_MB AS DECIMAL(10,2)) AS 日志空间, 
                                                  CAST(CONVERT(FLOAT,LOG_SPACE_USED) AS DECIMAL(10,1)) AS [日志已使用比例 (%)], 
                                                  CAST(LOG_SIZE_MB * LOG_SPACE_USED / 100 AS DECIMAL(10,2))  AS 日志已使用空间, 
                                                  CAST(CONVERT(FLOAT,(100-LOG_SPACE_USED)) AS DECIMAL(10,1)) AS [日志未使用比例 (%)], 
                                                  CAST(LOG_SIZE_MB * (100 - LOG_SPACE_USED) /100 AS DECIMAL(10,2)) AS 日志未使用空间
                                           FROM #TRAN_LOG_SPACE_USAGE 
                                           WHERE DATABASE_NAME = DB_NAME()
                                           DROP TABLE #TRAN_LOG_SPACE_USAGE";

                    sda.SelectCommand = sqlCommand;
                    sda.Fill(ds);
                    // Checks only that some result set came back; the code below still needs rows
                    // in all three tables.
                    if (ds.Tables.Count > 0)
                    {
                        dt.Rows.Add(new object[]{tableDB.Rows[i]["数据库"].ToString().Trim(),
                            ds.Tables[0].Rows[0]["database_size"].ToString().Trim(),
                            ds.Tables[1].Rows[0]["data"].ToString().Trim(),
                            ds.Tables[1].Rows[0]["index_size"].ToString().Trim(),
                            ((decimal)ds.Tables[2].Rows[0]["日志空间"]).ToString("0.00")+"MB",
                            ((decimal)ds.Tables[2].Rows[0]["日志已使用空间"]).ToString("0.00").Trim()+"MB",
                            ds.Tables[0].Rows[0]["unallocated space"].ToString().Trim(),
                            ds.Tables[1].Rows[0]["reserved"].ToString().Trim(),
                            ds.Tables[1].Rows[0]["unused"].ToString().Trim()});
                    }

                    // A new DataSet keeps sp_spaceused's tables apart from sp_helpdb's, since
                    // sp_helpdb's file list is read from index 1.
                    ds = new DataSet();
                    sqlCommand.CommandText = "SP_HELPDB @dbname";
                    // The command object is new for each database, so @dbname is added only once
                    // to it.
                    sqlCommand.Parameters.AddWithValue("@dbname", tableDB.Rows[i]["数据库"].ToString().Trim());
                    sda.SelectCommand = sqlCommand;
                    sda.Fill(ds);
                    if (ds.Tables.Count > 0)
                    {
                        // With a name given, sp_helpdb's second result set has one row for each
                        // file of that database.
                        for (int j = 0; j < ds.Tables[1].Rows.Count; j++)
                        {
                            dtDBFileDetail.Rows.Add(new object[]{tableDB.Rows[i]["数据库"].ToString().Trim(),
                                    ds.Tables[1].Rows[j]["name"].ToString().Trim(),
                                    ds.Tables[1].Rows[j]["fileid"],
                                    ds.Tables[1].Rows[j]["filename"].ToString().Trim(),
                                    ds.Tables[1].Rows[j]["usage"].ToString().Trim(),
                                    ds.Tables[1].Rows[j]["size"].ToString().Trim(),
                                    ds.Tables[1].Rows[j]["filegroup"]!=DBNull.Value?ds.Tables[1].Rows[j]["filegroup"].ToString().Trim():"NULL",
                                    ds.Tables[1].Rows[j]["growth"].ToString().Trim()});
                        }
                    }
                    sqlCommand.Dispose();
                    // Counts finished databases as a percentage, cut to a whole number: with 3
                    // databases, i = 0 gives 33 and i = 2 gives 100.
                    ReportProgress((int)(((float)i+1) / tableDB.Rows.Count*100));
                }
            }

            return new DataTable[]{dt,dtDBFileDetail };
        }

        public DataTable  GetAllProcesses()
        {
            DataTable dt = new DataTable();
            SqlDataAdapter sda = new SqlDataAdapter();
            using (SqlConnection cnn = new SqlConnection(_cnString))
            {
                cnn.Open();
                SqlCommand sqlCommand = cnn.CreateCommand();
                sqlCommand.CommandTimeout = 600;
                // sp_who2 returns one result set, which Fill loads into dt with the procedure's
                // own column names.
                sqlCommand.CommandText = @"SP_WHO2";

                sda.SelectCommand = sqlCommand;
                sda.Fill(dt);
                return dt;
            }
        }

        public DataSet GetBlockedProcess()
        {
            DataSet ds = new DataSet();
            SqlDataAdapter sda = new SqlDataAdapter();

            // Returns two result sets. The first holds the sessions that are blocked, plus the
            // head blockers: sessions other sessions wait on that are not blocked themselves. The
            // second holds the input buffer of each head blocker, tagged with its spid. Example:
            // if 60 waits on 55 and 55 waits on no one, 55 is added with blocked = 0.
            // tempdb..tempprocesses is dropped and made again at the start, then cleared before
            // each DBCC INPUTBUFFER so every insert holds only one spid's buffer.
            string strSql = @"Declare @processes table(spid int, blocked int, cpu int, physical_io bigint, hostname nvarchar(128), program_name nvarchar(128), waittime bigint, dbid int)
                            Declare @blockedProcesses table(spid int, blocked int, cpu int, physical_io bigint, hostname nvarchar(128), program_name nvarchar(128), waittime bigint, dbid int)
            			    if exists(select 1 from tempdb..sysobjects where name='tempprocesses' and xtype='u')
                				drop table tempdb..tempprocesses
            			    create table tempdb..tempprocesses(EventType nvarchar(256), parameters int,EventInfo nvarchar(4000))

                            Declare @blockedSql table(EventType nvarchar(256), parameters int,EventInfo nvarchar(4000),spid int null)
                            declare @spid int,@strSql varchar(200)

                            Insert into @processes(spid, blocked, cpu, physical_io, hostname, program_name, dbid, waittime)
                            Select spid, blocked, cpu, physical_io, hostname, program_name, dbid, waittime from sysprocesses WITH (NOLOCK) 

                            Insert into @blockedProcesses(spid, blocked, cpu, physical_io, hostname, program_name, dbid, waittime)
                            Select spid, blocked, cpu, physical_io, hostname, program_name, dbid, waittime from sysprocesses WITH (NOLOCK) 
                            Where blocked <> 0
                                                   
                            Insert into @blockedProcesses(spid, blocked, cpu, physical_io, hostname, program_name, dbid, waittime)
                            Select spid, blocked, cpu, physical_io, hostname, program_name, dbid, waittime From @processes 
                            Where spid IN (SELECT blocked FROM @blockedProcesses WHERE blocked NOT IN (SELECT spid FROM @blockedProcesses)) 

                            Select spid AS [进程 ID], blocked AS [阻塞进程 ID], 
                            cpu AS [CPU 耗时], physical_io [磁盘 IO], hostname AS 客户端名称, program_name AS 执行程序名称, 
                                                          (Select name From sysdatabases Where dbid = BLS.dbid) AS [数据库], waittime AS [等待时间],
                                                          (Select hostname From @processes Where spid = BLS.blocked) AS [引起阻塞的客户端名称] 
                            From @blockedProcesses BLS Order By blocked, spid 

                            declare rs cursor FAST_FORWARD 
                            for select spid from @blockedProcesses where blocked=0
                            open rs
                            fetch next from rs into @spid
                            while @@FETCH_STATUS=0
                            begin
	                            delete from tempdb..tempprocesses
	                            set @strSql='dbcc inputbuffer('+cast(@spid as nvarchar(10))+')'
	                            insert into tempdb..tempprocesses
	                            exec(@strSql)
	                            insert into @blockedSql(EventType,parameters,EventInfo,spid) select  EventType,parameters,EventInfo,@spid as spid from tempdb..tempprocesses
	                            fetch next from rs into @spid
                            End
                            close rs
                            deallocate rs 
                            select * from @blockedsql ";
            using (SqlConnection cnn = new SqlConnection(_cnString))
            {
                cnn.Open();
                SqlCommand sqlCommand = cnn.CreateCommand();
                sqlCommand.CommandTimeout = 600;
                sqlCommand.CommandText =strSql;

                sda.SelectCommand = sqlCommand;
                // The batch's two SELECTs become ds.Tables[0] and ds.Tables[1].
                sda.Fill(ds);
                return ds;
            }
            
        }

        public string GetProcessSql(int spid)
        {
            string sql = "";
            using (SqlConnection cnn = new SqlConnection(_cnString))
            {
                cnn.Open();
                SqlCommand sqlCommand = cnn.CreateCommand();
                sqlCommand.CommandTimeout = 600;
                // spid is an int, so only digits are joined into the DBCC text.
                sqlCommand.CommandText = "EXEC('DBCC INPUTBUFFER(" + spid.ToString() + ")')";
                SqlDataReader sdr = sqlCommand.ExecuteReader();
                // Only the first row is read; if there is none, the empty string is returned.
                if (sdr.Read())
                {
                    // Column 2 of DBCC INPUTBUFFER's result is EventInfo, the statement text that
                    // the session sent last.
                    sql = sdr[2].ToString();
                }
                return sql;
            }
        }

        /// <summary>
        /// Forwards progress only when a worker has been stored, so the same GetDBInfo code works
        /// with or without one.
        /// </summary>
        private void ReportProgress(int progress)
        {
            if (_worker != null)
            {
                _worker.ReportProgress(progress);
            }
        }
    }
}
