/*
 * Reads size and row-count figures for the tables of one SQL Server database, and can rebuild its
 * indexes or run given SQL. Each public method opens its own connection from the stored connection
 * string, switches to the stored database name, runs its queries and closes the connection, so
 * nothing is held between calls. GetTables lists every user table with its sp_spaceused figures
 * and labels known tables with summaries from U8Tables.xml, which is loaded once and cached in
 * _u8tables. GetU8Tables walks the entries in U8ERPConfig.xml, each naming a main table and an
 * optional detail table, and reports counts, a business date range and space for each. The
 * overloads that take a BackgroundWorker store it in _worker, and from then on every call on that
 * instance reports progress percentages to it.
 */
using System;
using System.Text;
using System.Data.SqlClient;
using System.Data;
using System.Xml;
using System.Windows.Forms;
using System.ComponentModel;
using System.IO;
using System.Collections;

namespace U8DBTool
{
    /// <summary>
    /// An instance is bound to one database name, and all queries run against that database
    /// regardless of the database named in the connection string.
    /// </summary>
    class Database
    {        
        /// <summary>
        /// Joins a database key and a table name into one lookup key, for example "ufmodel" + ".."
        /// + "t1" gives "ufmodel..t1".
        /// </summary>
        private const String _SPLITSTRING = "..";

        /// <summary>
        /// Passed to ChangeDatabase right after each connection opens, so it overrides any initial
        /// catalog in _cnString.
        /// </summary>
        private String _dbName = "";
        private String _cnString = "";

        /// <summary>
        /// Set by the worker overloads and never cleared, so a later parameterless call on the same
        /// instance still reports to the same worker.
        /// </summary>
        private BackgroundWorker _worker = null;
        /// <summary>
        /// Stays null until GetU8TableCollect first runs. Keys are lowercase "database..table"
        /// strings and values are summary texts. If the file is missing, it stays an empty table
        /// and is not reloaded.
        /// </summary>
        private Hashtable _u8tables = null;   

        public Database(String dbName, String cnString)
        {
            _dbName = dbName;
            _cnString = cnString;
        }

        /// <summary>
        /// Stores the worker so that ReportProgress reaches it, then runs the same work as the
        /// parameterless overload.
        /// </summary>
        public DataTable GetTables(BackgroundWorker worker, DoWorkEventArgs e)
        {
            _worker = worker;
            return GetTables();
        }

        /// <summary>
        /// 获取表的详细统计信息
        /// </summary>
        public DataTable GetTables()
        {
            // The result has one row per user table, with the columns table name, summary, row
            // count, data space, index space, reserved space and unused space. The size columns
            // stay as the text that sp_spaceused returns.
            DataTable tbAll = new DataTable();
            DataTable tbTable = new DataTable();
            
            SqlDataReader reader = null;
            SqlDataAdapter adapter = new SqlDataAdapter();

            String strTableName = "";            
            String strDatabase = "";

            tbAll.TableName = "DatabaseDetail";
            tbAll.Columns.Add("表名", Type.GetType("System.String"));
            tbAll.Columns.Add("摘要", Type.GetType("System.String"));
            tbAll.Columns.Add("记录数", Type.GetType("System.Int32"));
            tbAll.Columns.Add("数据空间", Type.GetType("System.String"));
            tbAll.Columns.Add("索引数据空间", Type.GetType("System.String"));
            tbAll.Columns.Add("保留空间", Type.GetType("System.String"));
            tbAll.Columns.Add("未使用空间", Type.GetType("System.String"));

            // The summaries are loaded before the connection opens. If U8Tables.xml is missing, a
            // message box appears, the map stays empty, and every summary comes out blank.
            GetU8TableCollect();

            using (SqlConnection cn = new SqlConnection(_cnString))
            {
                cn.Open();
                cn.ChangeDatabase(_dbName);
                SqlCommand cmd = cn.CreateCommand();
                // The command is reused for every table, so this 600-second limit applies to each
                // statement separately.
                cmd.CommandTimeout = 600;

                // xtype 'U' selects user tables only. NOLOCK reads the catalog without waiting on
                // locks held by other sessions.
                cmd.CommandText = "SELECT [NAME] FROM sysobjects WITH(NOLOCK) WHERE [xtype] = 'U' Order By [NAME]";

                adapter.SelectCommand = cmd;
                adapter.Fill(tbTable);

                ReportProgress(0);

                // The summary key prefix defaults to the lowercased database name. A 15-character
                // name starting with ufdata maps to "ufmodel", and a 10-character name starting
                // with ufmeta maps to "ufmeta". The XML can therefore list one set of tables that
                // serves every database of that kind.
                strDatabase = _dbName.ToLower();
                if (_dbName.ToLower().Trim().StartsWith("ufdata") && _dbName.Length == 15)
                {
                    //账套数据库
                    strDatabase = "ufmodel";
                }
                else if (_dbName.ToLower().Trim().StartsWith("ufmeta") && _dbName.Length == 10)
                {
                    //通用元数据
                    strDatabase = "ufmeta";
                }

                for (int i = 0; i < tbTable.Rows.Count; i++)
                {
                    // The lookup key uses the mapped prefix, for example "ufmodel..t1" for table
                    // T1 in a 15-character ufdata database.
                    strTableName = strDatabase + _SPLITSTRING + tbTable.Rows[i]["NAME"].ToString().Trim().ToLower();
                    // The name is bracket-quoted with each ] doubled, so a name such as a]b
                    // becomes [a]]b] and is still read as a single identifier.
                    cmd.CommandText = "EXEC SP_SPACEUSED [" + tbTable.Rows[i]["NAME"].ToString().Trim().Replace("]", "]]") + "]";
                    reader = cmd.ExecuteReader();
                    // sp_spaceused returns every value as text. The row count is parsed to int,
                    // and sizes such as "128 KB" are kept as strings.
                    if (reader.Read())
                    {
                        if (_u8tables.Contains(strTableName))
                        {
                            // sp_spaceused columns are name, rows, reserved, data, index_size,
                            // unused; data and index space are placed ahead of reserved space,
                            // matching the column layout of tbAll.
                            tbAll.Rows.Add(reader.GetString(0), 
                                _u8tables[strTableName].ToString(), 
                                int.Parse(reader.GetString(1)),
                                reader.GetString(3),
                                reader.GetString(4),
                                reader.GetString(2),
                                reader.GetString(5));
                        }
                        else
                        {
                            // Tables with no entry in the summary map get an empty summary and
                            // otherwise use the same column order.
                            tbAll.Rows.Add(reader.GetString(0),       /*表名*/
                                "",    /*摘要*/
                                int.Parse(reader.GetString(1)),      /*记录数*/
                                reader.GetString(3),       /*数据空间*/
                                reader.GetString(4),       /*索引数据空间*/
                                reader.GetString(2),       /*保留空间*/
                                reader.GetString(5));      /*未使用空间*/
                        }                        
                    }
                    // The reader must be closed before the same connection runs the next command,
                    // because a connection without multiple active result sets allows only one
                    // open reader.
                    reader.Close();
                    // Float division keeps the fraction, for example the 3rd of 8 tables gives
                    // 37.5, which is cast to 37. Integer division would give 0 until the last
                    // table. With no tables the loop never runs, so no division by zero occurs.
                    ReportProgress((int)(((i + 1) / (float)tbTable.Rows.Count) * 100));
                }
            }

            return tbAll;
        }

        /// <summary>
        /// Stores the worker for progress reporting, then runs the parameterless overload.
        /// </summary>
        public DataTable GetU8Tables(BackgroundWorker worker, DoWorkEventArgs e)
        {
            _worker = worker;
            return GetU8Tables();
        }

        /// <summary>
        /// Checks that each configured table exists, then reads row counts, space figures and the
        /// min/max of a date column. Each step reuses one command and closes its reader before the
        /// next step.
        /// </summary>
        public DataTable GetU8Tables()
        {
            DataTable tbResult = new DataTable();
            SqlDataReader reader = null;
            SqlDataAdapter adapter = new SqlDataAdapter();
            XmlDocument doc = new XmlDocument();

            // Advances for every config entry, including entries skipped because a table is
            // missing. As a result the 序号 numbers can have gaps, and skipped entries still count
            // toward progress.
            int iIndex = -1;
            int iMainCount = 0;
            int iDetailCount = 0;
            String strMainTableName = "";
            String strMainDataSpace = "";
            String strMainIndexSpace = "";
            String strDetailTableName = "";
            String strDetailDataSpace = "";
            String strDetailIndexSpace = "";
            String strMaxDate = "";
            String strMinDate = "";

            String strFileName = "";

            tbResult.TableName = "ObjectDetail";
            tbResult.Columns.Add("序号", Type.GetType("System.Int32"));
            tbResult.Columns.Add("业务对象", Type.GetType("System.String"));
            tbResult.Columns.Add("主表记录数", Type.GetType("System.Int32"));
            tbResult.Columns.Add("子表记录数", Type.GetType("System.Int32"));
            tbResult.Columns.Add("业务最早日期", Type.GetType("System.String"));
            tbResult.Columns.Add("业务最晚日期", Type.GetType("System.String"));
            tbResult.Columns.Add("主表数据空间", Type.GetType("System.String"));
            tbResult.Columns.Add("主表索引空间", Type.GetType("System.String"));
            tbResult.Columns.Add("子表数据空间", Type.GetType("System.String"));
            tbResult.Columns.Add("子表索引空间", Type.GetType("System.String"));

            // The config file is expected beside the assembly, not in the working directory.
            strFileName = this.GetType().Assembly.Location;
            strFileName = Path.Combine(Path.GetDirectoryName(strFileName), "U8ERPConfig.xml");

            using (SqlConnection cn = new SqlConnection(_cnString))
            {
                cn.Open();
                cn.ChangeDatabase(_dbName);
                SqlCommand cmd = cn.CreateCommand();
                cmd.CommandTimeout = 600;

                // Unlike U8Tables.xml, this file is not checked first, so a missing file throws
                // here. The using block still closes the connection.
                doc.Load(strFileName);
                ReportProgress(0);

                // Every Table element must carry MainTableName, DetailTableName,
                // ObjectOperationTime and Object attributes. A missing attribute gives a null and
                // throws when its Value is read.
                foreach (XmlElement element in doc.SelectNodes("./Config/U8Tables/Table"))
                {
                    iIndex++;
                    strMainTableName = element.Attributes["MainTableName"].Value.ToString().Trim();
                    strDetailTableName = element.Attributes["DetailTableName"].Value.ToString().Trim();
                    // Resetting each value per entry stops figures from the previous object from
                    // carrying into this row.
                    iMainCount = 0;
                    iDetailCount = 0;
                    strMainDataSpace = "";
                    strMainIndexSpace = "";
                    strDetailDataSpace = "";
                    strDetailIndexSpace = "";
                    strMaxDate = "";
                    strMinDate = "";

                    //主表是否存在
                    cmd.CommandText = @"SELECT * FROM sysobjects With(nolock) 
                                           WHERE TYPE = 'U' AND NAME = @name";
                    // The command is shared across queries, so the old @name must be removed
                    // before a new one is added.
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("@name", strMainTableName);
                    reader = cmd.ExecuteReader();
                    // If the main table is absent, the entry produces no row and reports no
                    // progress.
                    if (!reader.Read())
                    {
                        reader.Close();
                    }
                    else
                    {
                        if (!reader.IsClosed)
                        {
                            reader.Close();
                        }

                        //子表是否存在
                        if (strDetailTableName != "")
                        {
                            // An empty DetailTableName means the object has a main table only.
                            // Otherwise the detail table must also exist.
                            cmd.CommandText = @"SELECT * FROM sysobjects With(nolock) 
                                               WHERE TYPE = 'U' AND NAME = @name";
                            cmd.Parameters.Clear();
                            cmd.Parameters.AddWithValue("@name", strDetailTableName);
                            reader = cmd.ExecuteReader();
                            if (!reader.Read())
                            {
                                reader.Close();
                                // A missing detail table skips the whole entry, even though the
                                // main table exists.
                                continue;
                            }
                            else
                            {
                                if (!reader.IsClosed)
                                {
                                    reader.Close();
                                }
                            }
                        }

                        //获取主表的记录数和占用空间
                        cmd.CommandText = "EXEC SP_SPACEUSED [" + strMainTableName.Replace("]", "]]") + "]";
                        // Row count and space figures come back as text, as in GetTables. Column 1
                        // is the row count.
                        reader = cmd.ExecuteReader();
                        if (reader.Read())
                        {
                            iMainCount = int.Parse(reader.GetString(1));
                            // In sp_spaceused, column 3 is data space and column 4 is index space.
                            strMainDataSpace = reader.GetString(3);
                            strMainIndexSpace = reader.GetString(4);
                        }
                        reader.Close();

                        //获取业务最早和最晚日期
                        if (element.Attributes["ObjectOperationTime"].Value.ToString().Trim() != "")
                        {
                            // Each aggregate sits in its own subquery, so exactly one row always
                            // comes back. Style 120 produces text such as "2021-03-05 14:20:00",
                            // and a value is NULL when the table is empty or the column holds only
                            // NULLs.
                            cmd.CommandText = @"SELECT (SELECT CONVERT(NVARCHAR(30), MIN([" + element.Attributes["ObjectOperationTime"].Value.ToString().Trim().Replace("]", "]]") + @"] ), 120) 
                                                       FROM [" + strMainTableName.Replace("]", "]]") + @"] WITH(NOLOCK)) AS dMinDate, 
                                                      (SELECT CONVERT(NVARCHAR(30), MAX([" + element.Attributes["ObjectOperationTime"].Value.ToString().Trim().Replace("]", "]]") + @"] ), 120) 
                                                       FROM [" + strMainTableName.Replace("]", "]]") + @"] WITH(NOLOCK)) AS dMaxDate ";
                            reader = cmd.ExecuteReader();
                            if (reader.Read())
                            {
                                // MIN and MAX over the same column are NULL together, so testing
                                // only the minimum's length below also covers the maximum.
                                strMinDate = reader.IsDBNull(0) ? "" : reader.GetString(0);
                                strMaxDate = reader.IsDBNull(1) ? "" : reader.GetString(1);
                                // A 19-character value such as "2021-03-05 14:20:00" is cut to
                                // "2021-03-05". Both dates are reformatted only when the minimum
                                // is longer than 10 characters.
                                if (strMinDate.Length > 10)
                                {
                                    DateTime dMindate = DateTime.Parse(strMinDate);
                                    strMinDate = dMindate.ToString("yyyy-MM-dd");

                                    DateTime dMaxdate = DateTime.Parse(strMaxDate);
                                    strMaxDate = dMaxdate.ToString("yyyy-MM-dd");
                                }
                            }
                            reader.Close();
                        }

                        //获取子表的记录数和占用空间
                        if (strDetailTableName != "")
                        {
                            // Skipped for objects without a detail table, so their detail figures
                            // stay 0 and empty.
                            cmd.CommandText = "EXEC SP_SPACEUSED [" + strDetailTableName.Replace("]", "]]") + "]";
                            reader = cmd.ExecuteReader();
                            if (reader.Read())
                            {
                                iDetailCount = int.Parse(reader.GetString(1));
                                strDetailDataSpace = reader.GetString(3);
                                strDetailIndexSpace = reader.GetString(4);
                            }
                            reader.Close();
                        }

                        // iIndex + 1 gives a 1-based position in the config, counting any entries
                        // skipped earlier.
                        tbResult.Rows.Add(iIndex+1, 
                            element.Attributes["Object"].Value.ToString(), 
                            iMainCount, 
                            iDetailCount,
                            strMinDate,
                            strMaxDate,
                            strMainDataSpace,
                            strMainIndexSpace,
                            strDetailDataSpace, 
                            strDetailIndexSpace);
                        // The percentage is the entry's position over the total number of config
                        // entries, for example entry 5 of 20 gives 25.
                        ReportProgress((int)(((iIndex + 1) / (float)doc.SelectNodes("./Config/U8Tables/Table").Count) * 100));
                    }
                }
            }

            return tbResult;
        }

        /// <summary>
        /// The statement runs exactly as given against the bound database. It has no time limit
        /// (timeout 0), and any rows it returns are discarded.
        /// </summary>
        public void ExecuteSql(String strSql)
        {
            using (SqlConnection cn = new SqlConnection(_cnString))
            {
                cn.Open();
                cn.ChangeDatabase(_dbName);
                SqlCommand cmd = cn.CreateCommand();
                cmd.CommandTimeout = 0;
                cmd.CommandText = strSql;

                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// A single batch loops over every index of every user table and rebuilds it, then
        /// statistics are refreshed for the whole database.
        /// </summary>
        public void ReIndex()
        {
            // On SQL Server 2000 (product version starting with "8.") the script uses DBCC
            // DBREINDEX, because ALTER INDEX is not available there. Statistics-only entries,
            // auto-created statistics (_WA_ names) and hypothetical indexes are filtered out, since
            // they are rows in sysindexes but cannot be rebuilt.
            String strSql = @"declare @table_name nvarchar(255)
                            declare @index_name nvarchar(255)
                            declare @schema_name nvarchar(255)
                            declare @rebuild_str nvarchar(4000)
                            declare @bsql2000 bit  --sql 2000

                            if((SELECT CHARINDEX( '8.',cast(serverproperty('ProductVersion') as varchar(128))))=1) --sql 2000
	                            set @bsql2000=1
                            else
	                            set @bsql2000=0
                            declare rebuild_cur cursor for 
                            select a.name, b.name, d.name 
                            from sysindexes a, sysobjects b, sysusers d
                            where a.id = b.id and b.xtype = 'U' and a.indid >= 1 and a.name not like '[_]WA[_]%' and d.uid = b.uid
 				                    and indexproperty(a.id, a.name, N'IsStatistics')=0  
                                    and indexproperty(a.id, a.name, N'IsAutoStatistics')=0 
				                    and indexproperty(a.id, a.name, N'IsHypothetical')=0 
                            open rebuild_cur
                            fetch rebuild_cur into @index_name, @table_name, @schema_name
                            while @@fetch_status <> -1
                            begin
	                            if(@bsql2000=1)
	                            begin 
		                            set @rebuild_str = N' DBCC DBREINDEX (''['+@schema_name+N'].['+@table_name+N']'', ['+@index_name+'])'
	                            end
	                            else
	                            begin
		                            set @rebuild_str = N'alter index ['+@index_name+N'] on ['+@schema_name+N'].['+@table_name+N'] rebuild with ( PAD_INDEX  = OFF, STATISTICS_NORECOMPUTE  = OFF, ALLOW_ROW_LOCKS  = ON,ALLOW_PAGE_LOCKS  = ON, SORT_IN_TEMPDB = OFF, ONLINE = OFF )'	
	                            end	
	                            execute sp_executesql @rebuild_str
	                            fetch rebuild_cur into @index_name, @table_name, @schema_name
                            end
                            close rebuild_cur
                            deallocate rebuild_cur ";
            
            // Both commands run on one connection in order, so statistics are updated after the
            // indexes have been rebuilt.
            using (SqlConnection cn = new SqlConnection(_cnString))
            {
                cn.Open();
                cn.ChangeDatabase(_dbName);
                SqlCommand cmd = cn.CreateCommand();
                cmd.CommandText = strSql;
                // Timeout 0 removes the limit, because rebuilding every index can take far longer
                // than a normal command.
                cmd.CommandTimeout = 0;
                cmd.ExecuteNonQuery();

                // sp_updatestats refreshes statistics for all tables in the current database.
                cmd.CommandText = "sp_updatestats ";
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Does nothing when no worker was supplied, so the parameterless methods can run outside a
        /// BackgroundWorker.
        /// </summary>
        private void ReportProgress(int progress)
        {
            if (_worker != null)
            {
                _worker.ReportProgress(progress);
            }
        }

        /// <summary>
        /// Builds the summary map from U8Tables.xml at most once per instance.
        /// </summary>
        private void GetU8TableCollect()
        {
            // Once the map exists, even if empty, later calls return at once without reading the
            // file again.
            if (_u8tables != null)
            {
                return;
            }

            XmlDocument doc = new XmlDocument();
            // The map is created before the file check, so a missing file leaves an empty map and
            // the warning is shown only once per instance.
            _u8tables = new Hashtable();

            String strFileName = "";
            String strKey = "";

            strFileName = this.GetType().Assembly.Location;
            strFileName = Path.Combine(Path.GetDirectoryName(strFileName), "U8Tables.xml");

            if (!File.Exists(strFileName))
            {
                MessageBox.Show("缺少配置文件U8Tables.xml", "提示信息", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            doc.Load(strFileName);

            // The path is relative to the document, so the root element must be u8tables. Each
            // table element gets its database name from its parent element.
            foreach (XmlElement element in doc.SelectNodes("u8tables/database/table"))
            {
                // Both parts are trimmed and lowercased to match the keys built in GetTables, for
                // example database "UFModel" and table "T1" give "ufmodel..t1".
                strKey = element.ParentNode.Attributes["name"].Value.Trim().ToLower() + _SPLITSTRING + element.Attributes["name"].Value.Trim().ToLower();
                // When a key appears more than once, the first summary read is kept and later ones
                // are ignored.
                if (!_u8tables.Contains(strKey))
                {
                    _u8tables.Add(strKey, element.Attributes["summary"].Value);
                }
            }
        }
    }
}
