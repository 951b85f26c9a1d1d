// Stand-in for SQL Server (see README and shared/sqlserver-standin.md): a small TDS server that
// speaks to the program's own System.Data.SqlClient and hands all real work on to PostgreSQL. It
// answers only the statements U8DBTool sends, computing every value from PostgreSQL; anything
// else runs on PostgreSQL as it is.
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Npgsql;

static class Program
{
    static void Main()
    {
        // Listens on loopback only, on port 14330 unless SQLSERVER_STANDIN_PORT names another,
        // where SQL Server's default port is 1433 and it can take connections from other hosts.
        int port = int.Parse(Environment.GetEnvironmentVariable("SQLSERVER_STANDIN_PORT") ?? "14330");
        TcpListener listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine("SQL Server stand-in listening on port " + port);
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            new Thread(() => new Session(client).Run()) { IsBackground = true }.Start();
        }
    }
}

/// <summary>A failure that SQL Server itself would report; it goes back as an ERROR token.</summary>
class StandInException : Exception
{
    public StandInException(string message) : base(message) { }
}

/// <summary>A result column: S nvarchar, I int, L bigint, D decimal.</summary>
class Column
{
    public string Name;
    public char Type;
    public byte Scale;

    public Column(string name, char type, byte scale = 0) { Name = name; Type = type; Scale = scale; }
}

class ResultSet
{
    public readonly List<Column> Columns = new List<Column>();
    public readonly List<object[]> Rows = new List<object[]>();

    public ResultSet(params Column[] columns) { Columns.AddRange(columns); }

    public ResultSet Add(params object[] row) { Rows.Add(row); return this; }
}

/// <summary>Little-endian TDS output.</summary>
class TdsWriter
{
    readonly MemoryStream _stream = new MemoryStream();

    public void Byte(int value) { _stream.WriteByte((byte)value); }
    public void UShort(int value) { Byte(value); Byte(value >> 8); }
    public void Int(int value) { UShort(value); UShort(value >> 16); }
    public void Long(long value) { Int((int)value); Int((int)(value >> 32)); }
    public void Bytes(byte[] bytes) { _stream.Write(bytes, 0, bytes.Length); }
    public void BVarChar(string s) { Byte(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
    public void UsVarChar(string s) { UShort(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
    public byte[] ToArray() { return _stream.ToArray(); }

    /// <summary>A token whose body follows a USHORT length.</summary>
    public void Token(int type, Action<TdsWriter> body)
    {
        TdsWriter w = new TdsWriter();
        body(w);
        byte[] bytes = w.ToArray();
        Byte(type);
        UShort(bytes.Length);
        Bytes(bytes);
    }
}

/// <summary>One client connection, with its own PostgreSQL connection.</summary>
class Session
{
    const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
    // A bracketed name, [a]]b] standing for a]b.
    const string Name = @"\[((?:[^\]]|\]\])+)\]";
    const string UserTables = " FROM pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace WHERE c.relkind IN ('r', 'p') AND n.nspname <> 'information_schema' AND left(n.nspname, 3) <> 'pg_'";
    // Latin1_General_CI_AS, code page 1252; every string goes out as NVARCHAR.
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

    readonly TcpClient _client;
    readonly NetworkStream _net;
    int _packetSize = 4096;
    string _user, _password, _app, _loginDatabase;
    NpgsqlConnection _pg;

    public Session(TcpClient client) { _client = client; _net = client.GetStream(); }

    public void Run()
    {
        try
        {
            while (true)
            {
                byte type;
                bool reset;
                byte[] payload = ReadMessage(out type, out reset);
                if (payload == null) break;
                TdsWriter w = new TdsWriter();
                // An attention message is read only after the request before it has finished, so
                // it cancels nothing and is merely acknowledged, unlike SQL Server; other message
                // types, such as transaction manager requests, get an error where SQL Server would
                // serve them.
                if (type == 0x12) PreLogin(w);
                else if (type == 0x10) { if (!Login(payload, w)) { Send(w); break; } }
                else if (type == 0x01 || type == 0x03) Request(type == 0x03, payload, reset, w);
                else if (type == 0x06) Done(w, 0xFD, 0x20, 0);
                else { Error(w, "TDS message type " + type + " is not served by the stand-in."); Done(w, 0xFD, 0x02, 0); }
                Send(w);
            }
        }
        catch (Exception e)
        {
            if (!(e is IOException)) Console.Error.WriteLine(e);
        }
        finally
        {
            if (_pg != null) _pg.Dispose();
            _client.Close();
        }
    }

    byte[] ReadMessage(out byte type, out bool reset)
    {
        MemoryStream body = new MemoryStream();
        byte[] header = new byte[8];
        type = 0;
        reset = false;
        for (bool first = true; ; first = false)
        {
            if (!ReadFull(header)) return null;
            if (first) { type = header[0]; reset = (header[1] & 0x08) != 0; }
            byte[] part = new byte[((header[2] << 8) | header[3]) - 8];
            if (!ReadFull(part)) return null;
            body.Write(part, 0, part.Length);
            if ((header[1] & 0x01) != 0) return body.ToArray();
        }
    }

    bool ReadFull(byte[] buffer)
    {
        for (int n = 0, r; n < buffer.Length; n += r)
        {
            if ((r = _net.Read(buffer, n, buffer.Length - n)) <= 0) return false;
        }
        return true;
    }

    /// <summary>Sends a reply in packets of the negotiated size.</summary>
    void Send(TdsWriter w)
    {
        byte[] data = w.ToArray();
        int max = _packetSize - 8;
        for (int offset = 0, id = 1; ; offset += max, id++)
        {
            int length = Math.Min(max, data.Length - offset);
            bool last = offset + length >= data.Length;
            byte[] packet = new byte[length + 8];
            // Bytes 4 and 5, where SQL Server puts the session's SPID, are left at zero.
            packet[0] = 0x04;
            packet[1] = (byte)(last ? 1 : 0);
            packet[2] = (byte)((length + 8) >> 8);
            packet[3] = (byte)(length + 8);
            packet[6] = (byte)id;
            Array.Copy(data, offset, packet, 8, length);
            _net.Write(packet, 0, packet.Length);
            if (last) return;
        }
    }

    /// <summary>Version 11.0; encryption not supported, so the login goes in the clear.</summary>
    static void PreLogin(TdsWriter w)
    {
        int[] tokens = { 0, 1, 2, 4 };
        byte[][] values = { new byte[] { 11, 0, 0, 0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[] { 0 } };
        int offset = tokens.Length * 5 + 1;
        for (int i = 0; i < tokens.Length; i++)
        {
            w.Byte(tokens[i]);
            w.Byte(offset >> 8);
            w.Byte(offset);
            w.Byte(0);
            w.Byte(values[i].Length);
            offset += values[i].Length;
        }
        w.Byte(0xFF);
        foreach (byte[] value in values) w.Bytes(value);
    }

    /// <summary>LOGIN7: its user, password and database open the PostgreSQL connection.</summary>
    bool Login(byte[] p, TdsWriter w)
    {
        _packetSize = Math.Clamp(BitConverter.ToInt32(p, 8), 512, 32767);
        _user = LoginString(p, 40);
        _app = LoginString(p, 48);
        _loginDatabase = LoginString(p, 68);
        // An empty name opens master here; SQL Server would open the login's default database.
        if (_loginDatabase == "") _loginDatabase = "master";
        // The password is not checked here but passed on, so PostgreSQL's own authentication
        // decides whether the login succeeds.
        byte[] password = new byte[BitConverter.ToUInt16(p, 46) * 2];
        for (int i = 0; i < password.Length; i++)
        {
            int b = p[BitConverter.ToUInt16(p, 44) + i] ^ 0xA5;
            password[i] = (byte)((b << 4) | (b >> 4));
        }
        _password = Encoding.Unicode.GetString(password);
        try
        {
            _pg = Open(_loginDatabase);
        }
        catch (Exception e) when (e is NpgsqlException || e is ArgumentException)
        {
            Error(w, "Login failed for user '" + _user + "'. " + e.Message, 18456, 14);
            Done(w, 0xFD, 0x02, 0);
            return false;
        }
        EnvChange(w, 1, _pg.Database, "master");
        w.Token(0xE3, t => { t.Byte(7); t.Byte(Collation.Length); t.Bytes(Collation); t.Byte(0); });
        EnvChange(w, 4, _packetSize.ToString(), "4096");
        // Reports TDS 7.4 and server version 11.0 whatever PostgreSQL version answers the queries.
        w.Token(0xAD, t => { t.Byte(1); t.Bytes(new byte[] { 0x74, 0, 0, 4 }); t.BVarChar("Microsoft SQL Server"); t.Bytes(new byte[] { 11, 0, 0, 0 }); });
        Done(w, 0xFD, 0, 0);
        return true;
    }

    static string LoginString(byte[] p, int at)
    {
        return Encoding.Unicode.GetString(p, BitConverter.ToUInt16(p, at), BitConverter.ToUInt16(p, at + 2) * 2);
    }

    NpgsqlConnection Open(string database)
    {
        NpgsqlConnectionStringBuilder b = new NpgsqlConnectionStringBuilder
        {
            Host = Environment.GetEnvironmentVariable("PGHOST") ?? "127.0.0.1",
            Port = int.Parse(Environment.GetEnvironmentVariable("PGPORT") ?? "5432"),
            Username = _user,
            Password = _password,
            Database = database,
            ApplicationName = _app,
            Pooling = false,
            CommandTimeout = 0,
        };
        NpgsqlConnection c = new NpgsqlConnection(b.ConnectionString);
        c.Open();
        return c;
    }

    void Reconnect(string database)
    {
        NpgsqlConnection next = Open(database);
        _pg.Dispose();
        _pg = next;
    }

    /// <summary>A SQL batch, or an RPC of sp_executesql with its NVARCHAR parameters.</summary>
    void Request(bool rpc, byte[] p, bool reset, TdsWriter w)
    {
        try
        {
            // A pooled connection handed out again starts over on its login database.
            if (reset) Reconnect(_loginDatabase);
            int at = BitConverter.ToInt32(p, 0);
            Dictionary<string, object> args = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            string sql = rpc ? ReadRpc(p, at, args) : Encoding.Unicode.GetString(p, at, p.Length - at);
            int affected;
            List<ResultSet> sets = Execute(sql, args, w, out affected);
            foreach (ResultSet set in sets)
            {
                WriteSet(w, set);
                Done(w, rpc ? 0xFF : 0xFD, 0x11, set.Rows.Count);
            }
            if (rpc)
            {
                w.Byte(0x79);
                w.Int(0);
            }
            Done(w, rpc ? 0xFE : 0xFD, affected >= 0 ? 0x10 : 0, Math.Max(affected, 0));
        }
        catch (Exception e)
        {
            Error(w, e.Message);
            Done(w, 0xFD, 0x02, 0);
        }
    }

    static string ReadRpc(byte[] p, int at, Dictionary<string, object> args)
    {
        int name = BitConverter.ToUInt16(p, at);
        if (name != 0xFFFF || BitConverter.ToUInt16(p, at + 2) != 10) throw new NotSupportedException("Only sp_executesql is served by the stand-in.");
        at += 6;
        string sql = null;
        while (at < p.Length)
        {
            string parameter = Encoding.Unicode.GetString(p, at + 1, p[at] * 2);
            at += 2 + p[at] * 2;
            byte type = p[at];
            object value;
            if (type == 0xE7 && BitConverter.ToUInt16(p, at + 1) == 0xFFFF)
            {
                // NVARCHAR(MAX): a total length, then chunks up to an empty one.
                at += 8;
                bool isNull = BitConverter.ToUInt64(p, at) == ulong.MaxValue;
                StringBuilder s = new StringBuilder();
                for (at += 8; !isNull; at += 4 + BitConverter.ToInt32(p, at))
                {
                    int chunk = BitConverter.ToInt32(p, at);
                    if (chunk == 0) { at += 4; break; }
                    s.Append(Encoding.Unicode.GetString(p, at + 4, chunk));
                }
                value = isNull ? null : s.ToString();
            }
            else if (type == 0xE7)
            {
                int length = BitConverter.ToUInt16(p, at + 8);
                value = length == 0xFFFF ? null : Encoding.Unicode.GetString(p, at + 10, length);
                at += 10 + (length == 0xFFFF ? 0 : length);
            }
            else throw new NotSupportedException("Parameter type " + type + " is not served by the stand-in.");
            // The statement and its declarations come unnamed; the values follow under their names.
            if (parameter == "") sql = sql ?? (string)value;
            else args[parameter] = value;
        }
        return sql;
    }

    /// <summary>Answers each statement the project sends from PostgreSQL; anything else runs there as it is.</summary>
    List<ResultSet> Execute(string sql, Dictionary<string, object> args, TdsWriter w, out int affected)
    {
        affected = -1;
        List<ResultSet> sets = new List<ResultSet>();
        Match m;
        if ((m = Regex.Match(sql, @"^\s*use\s+" + Name + @"\s*;?\s*$", Options)).Success)
        {
            string old = _pg.Database, name = m.Groups[1].Value.Replace("]]", "]");
            string database = (string)Scalar("SELECT datname FROM pg_database WHERE lower(datname) = lower(@p0)", name);
            if (database == null) throw new StandInException("Database '" + name + "' does not exist. Make sure that the name is entered correctly.");
            // The database is matched without regard to case, and the session moves to a fresh
            // PostgreSQL connection, so temporary tables and any open transaction of the old one
            // are lost, where SQL Server keeps them across USE.
            Reconnect(database);
            EnvChange(w, 1, database, old);
        }
        else if (sql.Contains("@blockedProcesses", StringComparison.OrdinalIgnoreCase))
        {
            sets.AddRange(BlockedProcesses(Regex.Match(sql, @"spid\s*=\s*BLS\.(\w+)\s*\)\s*AS\s*\[引起阻塞的客户端名称\]", Options).Groups[1].Value));
        }
        else if (sql.Contains("#TRAN_LOG_SPACE_USAGE", StringComparison.OrdinalIgnoreCase)) sets.AddRange(DatabaseSpace());
        else if (sql.Contains("rebuild_cur", StringComparison.OrdinalIgnoreCase)) Query("REINDEX DATABASE " + Quote(_pg.Database));
        else if (Regex.IsMatch(sql, @"^\s*sp_updatestats\s*$", Options)) Query("ANALYZE");
        else if (Regex.IsMatch(sql, @"^\s*DBCC\s+shrinkdatabase\b", Options)) Query("VACUUM");
        else if (Regex.IsMatch(sql, @"FROM\s+SYSDATABASES\b", Options))
        {
            sets.Add(Query("SELECT datname AS \"数据库\", oid::int AS \"数据库 ID\" FROM pg_database WHERE datallowconn ORDER BY lower(datname)"));
        }
        else if ((m = Regex.Match(sql, @"^\s*SP_HELPDB\s+(@\w+)\s*$", Options)).Success) sets.AddRange(HelpDb((string)args[m.Groups[1].Value]));
        else if (Regex.IsMatch(sql, @"^\s*SP_WHO2\s*$", Options)) sets.Add(Who2());
        else if ((m = Regex.Match(sql, @"DBCC\s+INPUTBUFFER\s*\(\s*(\d+)\s*\)", Options)).Success)
        {
            // The number is matched against PostgreSQL backend pids, and only that session's
            // statement text is given, with Parameters always 0; a pid with no such session gives
            // an empty set.
            ResultSet set = new ResultSet(new Column("EventType", 'S'), new Column("Parameters", 'I'), new Column("EventInfo", 'S'));
            foreach (object[] a in Activity())
            {
                if ((int)a[0] == int.Parse(m.Groups[1].Value) && !string.IsNullOrEmpty((string)a[6])) set.Add("Language Event", 0, a[6]);
            }
            sets.Add(set);
        }
        else if ((m = Regex.Match(sql, @"^\s*EXEC\s+SP_SPACEUSED\s+" + Name + @"\s*$", Options)).Success) sets.Add(TableSpace(m.Groups[1].Value.Replace("]]", "]")));
        else if (Regex.IsMatch(sql, @"FROM\s+sysobjects\b.*\[xtype\]\s*=\s*'U'", Options))
        {
            sets.Add(Query("SELECT c.relname AS \"NAME\"" + UserTables + " ORDER BY lower(c.relname)"));
        }
        else if ((m = Regex.Match(sql, @"FROM\s+sysobjects\b.*\bNAME\s*=\s*(@\w+)", Options)).Success)
        {
            sets.Add(Query("SELECT c.relname AS name, c.oid::int AS id, 'U' AS xtype" + UserTables + " AND lower(c.relname) = lower(@p0)", args[m.Groups[1].Value]));
        }
        else if ((m = Regex.Match(sql, @"MIN\(\s*" + Name + @"\s*\)\s*,\s*120\s*\)\s*FROM\s+" + Name, Options)).Success)
        {
            object[] table = ResolveTable(m.Groups[2].Value.Replace("]]", "]"));
            string column = m.Groups[1].Value.Replace("]]", "]");
            string name = (string)Scalar("SELECT quote_ident(attname) FROM pg_attribute WHERE attrelid = @p0::oid AND attnum > 0 AND NOT attisdropped AND lower(attname) = lower(@p1)", table[0], column);
            if (name == null) throw new StandInException("Invalid column name '" + column + "'.");
            sets.Add(Query("SELECT to_char(min(" + name + "), 'YYYY-MM-DD HH24:MI:SS') AS \"dMinDate\", to_char(max(" + name + "), 'YYYY-MM-DD HH24:MI:SS') AS \"dMaxDate\" FROM " + table[1]));
        }
        else
        {
            // Bracketed names become PostgreSQL's; a plain one folds to lower case as SQL Server ignores case.
            string text = Regex.Replace(sql, Name, n => Regex.IsMatch(n.Groups[1].Value, @"^\w+$") ? n.Groups[1].Value : Quote(n.Groups[1].Value.Replace("]]", "]")));
            using (NpgsqlCommand cmd = new NpgsqlCommand(text, _pg))
            {
                foreach (KeyValuePair<string, object> arg in args) cmd.Parameters.AddWithValue(arg.Key.TrimStart('@'), arg.Value ?? DBNull.Value);
                using (NpgsqlDataReader r = cmd.ExecuteReader())
                {
                    do
                    {
                        if (r.FieldCount > 0) sets.Add(ReadSet(r));
                    } while (r.NextResult());
                    affected = r.RecordsAffected;
                }
            }
        }
        return sets;
    }

    /// <summary>SP_SPACEUSED and the log space of the current database.</summary>
    IEnumerable<ResultSet> DatabaseSpace()
    {
        object[] s = Query(@"SELECT current_database(), pg_database_size(current_database()),
                COALESCE(sum(pg_total_relation_size(c.oid)), 0),
                COALESCE(sum(pg_relation_size(c.oid) + COALESCE(pg_relation_size(c.reltoastrelid), 0)), 0),
                COALESCE(sum(pg_indexes_size(c.oid)), 0)
            FROM pg_class c WHERE c.relkind IN ('r', 'm') AND NOT c.relisshared").Rows[0];
        long size = Convert.ToInt64(s[1]), reserved = Convert.ToInt64(s[2]), data = Convert.ToInt64(s[3]), index = Convert.ToInt64(s[4]);
        yield return new ResultSet(new Column("database_name", 'S'), new Column("database_size", 'S'), new Column("unallocated space", 'S'))
            .Add(s[0], Mb(size), Mb(Math.Max(0, size - reserved)));
        yield return new ResultSet(new Column("reserved", 'S'), new Column("data", 'S'), new Column("index_size", 'S'), new Column("unused", 'S'))
            .Add(Kb(reserved), Kb(data), Kb(index), Kb(reserved - data - index));

        // The log is the write-ahead log: its files' size, and what was written since the last
        // checkpoint's redo point as the part in use.
        object[] log = Query("SELECT (SELECT sum(size) FROM pg_ls_waldir()), pg_wal_lsn_diff(pg_current_wal_lsn(), redo_lsn) FROM pg_control_checkpoint()").Rows[0];
        decimal logSize = Convert.ToDecimal(log[0]) / 1048576, used = Math.Min(100, Convert.ToDecimal(log[1]) * 100 / Convert.ToDecimal(log[0]));
        yield return new ResultSet(new Column("日志空间", 'D', 2), new Column("日志已使用比例 (%)", 'D', 1), new Column("日志已使用空间", 'D', 2),
                new Column("日志未使用比例 (%)", 'D', 1), new Column("日志未使用空间", 'D', 2))
            .Add(logSize, used, logSize * used / 100, 100 - used, logSize * (100 - used) / 100);
    }

    /// <summary>SP_HELPDB of one database: its summary, then a data file row and a log file row.</summary>
    IEnumerable<ResultSet> HelpDb(string name)
    {
        List<object[]> rows = Query(@"SELECT d.datname, pg_database_size(d.oid), pg_get_userbyid(d.datdba), d.oid::int,
                (pg_stat_file('base/' || d.oid || '/PG_VERSION')).modification, pg_encoding_to_char(d.encoding), d.datcollate,
                current_setting('server_version_num')::int / 10000, current_setting('data_directory'),
                (SELECT sum(size) FROM pg_ls_waldir()), pg_size_bytes(current_setting('max_wal_size')),
                pg_size_bytes(current_setting('wal_segment_size')), current_setting('block_size')::int
            FROM pg_database d WHERE lower(d.datname) = lower(@p0)", name).Rows;
        if (rows.Count == 0) throw new StandInException("The database '" + name + "' does not exist. Supply a valid database name.");
        object[] d = rows[0];
        yield return new ResultSet(new Column("name", 'S'), new Column("db_size", 'S'), new Column("owner", 'S'), new Column("dbid", 'I'),
                new Column("created", 'S'), new Column("status", 'S'), new Column("compatibility_level", 'I'))
            .Add(d[0], Mb(Convert.ToInt64(d[1])), d[2], d[3], ((DateTime)d[4]).ToString("MMM dd yyyy", CultureInfo.InvariantCulture),
                "Status=ONLINE, Encoding=" + d[5] + ", Collation=" + d[6], d[7]);
        yield return new ResultSet(new Column("name", 'S'), new Column("fileid", 'I'), new Column("filename", 'S'), new Column("filegroup", 'S'),
                new Column("size", 'S'), new Column("maxsize", 'S'), new Column("growth", 'S'), new Column("usage", 'S'))
            .Add(d[0], 1, d[8] + "/base/" + d[3], "PRIMARY", Kb(Convert.ToInt64(d[1])), "Unlimited", Kb(Convert.ToInt64(d[12])), "data only")
            .Add(d[0] + "_log", 2, d[8] + "/pg_wal", null, Kb(Convert.ToInt64(d[9])), Kb(Convert.ToInt64(d[10])), Kb(Convert.ToInt64(d[11])), "log only");
    }

    /// <summary>Client sessions: pid, state, user, host, blockers, database, statement, wait type, start, program.</summary>
    List<object[]> Activity()
    {
        return Query(@"SELECT pid, state, usename, COALESCE(client_hostname, host(client_addr), ''), pg_blocking_pids(pid), datname, query,
                wait_event_type, COALESCE(query_start, backend_start), application_name
            FROM pg_stat_activity WHERE backend_type = 'client backend' ORDER BY pid").Rows;
    }

    ResultSet Who2()
    {
        ResultSet set = new ResultSet(new Column("SPID", 'S'), new Column("Status", 'S'), new Column("Login", 'S'), new Column("HostName", 'S'),
            new Column("BlkBy", 'S'), new Column("DBName", 'S'), new Column("Command", 'S'), new Column("CPUTime", 'I'), new Column("DiskIO", 'I'),
            new Column("LastBatch", 'S'), new Column("ProgramName", 'S'), new Column("SPID", 'S'), new Column("REQUESTID", 'S'));
        foreach (object[] a in Activity())
        {
            int[] blockers = (int[])a[4];
            bool active = (string)a[1] == "active";
            long[] usage = ProcessUsage((int)a[0]);
            // Status and Command come from PostgreSQL's state: an active session waiting on a lock
            // shows SUSPENDED, another active one RUNNABLE, an idle one sleeping with AWAITING
            // COMMAND, and Command is the first word of the query in upper case rather than SQL
            // Server's own command name.
            set.Add(a[0].ToString(), active ? ((string)a[7] == "Lock" ? "SUSPENDED" : "RUNNABLE") : "sleeping", a[2], a[3],
                blockers.Length > 0 ? blockers[0].ToString() : "  .", a[5],
                active ? ((string)a[6]).Trim().Split(' ', '\n', '\t')[0].ToUpperInvariant() : "AWAITING COMMAND",
                usage[0], usage[1], ((DateTime)a[8]).ToLocalTime().ToString("MM/dd HH:mm:ss"), a[9], a[0].ToString(), "0");
        }
        return set;
    }

    /// <summary>The blocked sessions with their head blockers, then the statement of each head blocker. The last column is
    /// the host of the session that the batch's subquery keys on (hostKey names BLS's column: spid or blocked).</summary>
    IEnumerable<ResultSet> BlockedProcesses(string hostKey)
    {
        List<object[]> all = Activity();
        Func<object[], int> blocker = a => ((int[])a[4]).Length > 0 ? ((int[])a[4])[0] : 0;
        HashSet<int> blocked = new HashSet<int>(all.Where(a => blocker(a) != 0).Select(a => (int)a[0]));
        HashSet<int> heads = new HashSet<int>(all.Select(blocker).Where(b => b != 0 && !blocked.Contains(b)));
        List<object[]> listed = all.Where(a => blocked.Contains((int)a[0]) || heads.Contains((int)a[0])).OrderBy(blocker).ThenBy(a => (int)a[0]).ToList();

        ResultSet set = new ResultSet(new Column("进程 ID", 'I'), new Column("阻塞进程 ID", 'I'), new Column("CPU 耗时", 'I'), new Column("磁盘 IO", 'L'),
            new Column("客户端名称", 'S'), new Column("执行程序名称", 'S'), new Column("数据库", 'S'), new Column("等待时间", 'L'), new Column("引起阻塞的客户端名称", 'S'));
        ResultSet statements = new ResultSet(new Column("EventType", 'S'), new Column("parameters", 'I'), new Column("EventInfo", 'S'), new Column("spid", 'I'));
        foreach (object[] a in listed)
        {
            long[] usage = ProcessUsage((int)a[0]);
            long wait = (string)a[7] == "Lock" ? (long)(DateTime.UtcNow - ((DateTime)a[8]).ToUniversalTime()).TotalMilliseconds : 0;
            int hostOf = hostKey.Equals("blocked", StringComparison.OrdinalIgnoreCase) ? blocker(a) : (int)a[0];
            set.Add(a[0], blocker(a), usage[0], usage[1], a[3], a[9], a[5], wait, all.Where(b => (int)b[0] == hostOf).Select(b => b[3]).FirstOrDefault());
            if (blocker(a) == 0) statements.Add("Language Event", 0, a[6], a[0]);
        }
        return new[] { set, statements };
    }

    /// <summary>CPU milliseconds and pages read and written by a backend, from /proc, since PostgreSQL keeps neither.</summary>
    static long[] ProcessUsage(int pid)
    {
        long[] usage = new long[2];
        try
        {
            string stat = File.ReadAllText("/proc/" + pid + "/stat");
            string[] fields = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
            usage[0] = (long.Parse(fields[11]) + long.Parse(fields[12])) * 10;
            foreach (string line in File.ReadLines("/proc/" + pid + "/io"))
            {
                if (line.StartsWith("read_bytes:") || line.StartsWith("write_bytes:")) usage[1] += long.Parse(line.Split(':')[1]) / 8192;
            }
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { }
        return usage;
    }

    /// <summary>A user table found without regard to case: its oid and its qualified, quoted name.</summary>
    object[] ResolveTable(string name)
    {
        List<object[]> rows = Query("SELECT c.oid::bigint, quote_ident(n.nspname) || '.' || quote_ident(c.relname), c.relname" + UserTables
            + " AND lower(c.relname) = lower(@p0) ORDER BY n.nspname <> 'public' LIMIT 1", name).Rows;
        if (rows.Count == 0) throw new StandInException("The object '" + name + "' does not exist in database '" + _pg.Database + "' or is invalid for this operation.");
        return rows[0];
    }

    /// <summary>SP_SPACEUSED of one table: its row count and space, all as strings.</summary>
    ResultSet TableSpace(string name)
    {
        object[] table = ResolveTable(name);
        object[] s = Query(@"SELECT (SELECT count(*) FROM " + table[1] + @"), pg_total_relation_size(c.oid),
                pg_relation_size(c.oid) + COALESCE(pg_relation_size(c.reltoastrelid), 0), pg_indexes_size(c.oid)
            FROM pg_class c WHERE c.oid = @p0::oid", table[0]).Rows[0];
        long reserved = Convert.ToInt64(s[1]), data = Convert.ToInt64(s[2]), index = Convert.ToInt64(s[3]);
        return new ResultSet(new Column("name", 'S'), new Column("rows", 'S'), new Column("reserved", 'S'), new Column("data", 'S'),
                new Column("index_size", 'S'), new Column("unused", 'S'))
            .Add(table[2], s[0].ToString(), Kb(reserved), Kb(data), Kb(index), Kb(reserved - data - index));
    }

    static string Kb(long bytes) { return (bytes / 1024) + " KB"; }
    static string Mb(long bytes) { return (bytes / 1048576m).ToString("0.00", CultureInfo.InvariantCulture) + " MB"; }
    static string Quote(string name) { return "\"" + name.Replace("\"", "\"\"") + "\""; }

    /// <summary>Runs a statement on PostgreSQL with its values as @p0, @p1, ...</summary>
    ResultSet Query(string sql, params object[] args)
    {
        using (NpgsqlCommand cmd = new NpgsqlCommand(sql, _pg))
        {
            for (int i = 0; i < args.Length; i++) cmd.Parameters.AddWithValue("p" + i, args[i]);
            using (NpgsqlDataReader r = cmd.ExecuteReader()) return r.FieldCount > 0 ? ReadSet(r) : new ResultSet();
        }
    }

    object Scalar(string sql, params object[] args)
    {
        List<object[]> rows = Query(sql, args).Rows;
        return rows.Count > 0 ? rows[0][0] : null;
    }

    static ResultSet ReadSet(NpgsqlDataReader r)
    {
        ResultSet set = new ResultSet();
        for (int i = 0; i < r.FieldCount; i++)
        {
            Type t = r.GetFieldType(i);
            set.Columns.Add(new Column(r.GetName(i), t == typeof(int) || t == typeof(short) ? 'I' : t == typeof(long) ? 'L' : t == typeof(decimal) ? 'D' : 'S'));
        }
        while (r.Read())
        {
            object[] row = new object[r.FieldCount];
            for (int i = 0; i < row.Length; i++) row[i] = r.IsDBNull(i) ? null : r.GetValue(i);
            set.Rows.Add(row);
            // A decimal column takes the largest scale among its values.
            for (int i = 0; i < row.Length; i++)
            {
                if (row[i] is decimal) set.Columns[i].Scale = Math.Max(set.Columns[i].Scale, ((decimal)row[i]).Scale);
            }
        }
        return set;
    }

    static void WriteSet(TdsWriter w, ResultSet set)
    {
        w.Byte(0x81);
        w.UShort(set.Columns.Count);
        foreach (Column c in set.Columns)
        {
            w.Int(0);
            w.UShort(1);
            // Every column goes out as nullable with user type 0: whole numbers as INTN, decimals
            // with precision 38, and all else, dates, booleans and floating point numbers
            // included, as NVARCHAR(4000) text, where SQL Server would send each value in its own
            // type.
            if (c.Type == 'I' || c.Type == 'L') { w.Byte(0x26); w.Byte(c.Type == 'I' ? 4 : 8); }
            else if (c.Type == 'D') { w.Byte(0x6A); w.Byte(17); w.Byte(38); w.Byte(c.Scale); }
            else { w.Byte(0xE7); w.UShort(8000); w.Bytes(Collation); }
            w.BVarChar(c.Name);
        }
        foreach (object[] row in set.Rows)
        {
            w.Byte(0xD1);
            for (int i = 0; i < row.Length; i++)
            {
                Column c = set.Columns[i];
                object v = row[i];
                if (v == null) { if (c.Type == 'S') w.UShort(0xFFFF); else w.Byte(0); }
                else if (c.Type == 'I') { w.Byte(4); w.Int(Convert.ToInt32(v)); }
                else if (c.Type == 'L') { w.Byte(8); w.Long(Convert.ToInt64(v)); }
                else if (c.Type == 'D')
                {
                    SqlDecimal d = new SqlDecimal(Convert.ToDecimal(v));
                    d = SqlDecimal.AdjustScale(d, c.Scale - d.Scale, true);
                    w.Byte(17);
                    w.Byte(d.IsPositive ? 1 : 0);
                    foreach (int part in d.Data) w.Int(part);
                }
                else
                {
                    string s = v is DateTime ? ((DateTime)v).ToString("yyyy-MM-dd HH:mm:ss.fff") : Convert.ToString(v, CultureInfo.InvariantCulture);
                    // Text longer than 4000 characters is cut off, where SQL Server would send the
                    // whole value.
                    if (s.Length > 4000) s = s.Substring(0, 4000);
                    w.UShort(s.Length * 2);
                    w.Bytes(Encoding.Unicode.GetBytes(s));
                }
            }
        }
    }

    static void EnvChange(TdsWriter w, int type, string value, string old)
    {
        w.Token(0xE3, t => { t.Byte(type); t.BVarChar(value); t.BVarChar(old); });
    }

    static void Error(TdsWriter w, string message, int number = 50000, int severity = 16)
    {
        w.Token(0xAA, t => { t.Int(number); t.Byte(1); t.Byte(severity); t.UsVarChar(message); t.BVarChar("SQLSERVER-STANDIN"); t.BVarChar(""); t.Int(1); });
    }

    static void Done(TdsWriter w, int token, int status, long rows)
    {
        w.Byte(token);
        w.UShort(status);
        w.UShort(0);
        w.Long(rows);
    }
}
