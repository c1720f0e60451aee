// Stand-in SQL Server for this project's tests and example: a small TDS 7.4 server on 127.0.0.1,
// written from the MS-TDS specification, that runs the SQL it gets on SQLite through
// Microsoft.Data.Sqlite, one database file for all connections. Besides SQLite's own SQL it does the
// few T-SQL pieces this code uses: ISNULL, CAST(x AS nvarchar(MAX)), CREATE SCHEMA, scalar functions,
// procedures and EXEC @r = name args. Any login is accepted; nothing is encrypted.
// Usage: dotnet SqlServer.dll <port> <database file>
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

class Server
{
    static void Main(string[] args)
    {
        var cs = new SqliteConnectionStringBuilder { DataSource = args.Length > 1 ? args[1] : "standin.db", DefaultTimeout = 30 }.ToString();
        using (var c = new SqliteConnection(cs))
        {
            c.Open();
            var cmd = c.CreateCommand();
            // Functions and procedures live here, so every connection has them.
            cmd.CommandText = "PRAGMA journal_mode=WAL; CREATE TABLE IF NOT EXISTS __routines(name TEXT PRIMARY KEY, kind TEXT, params TEXT, body TEXT)";
            cmd.ExecuteNonQuery();
        }
        var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
        listener.Start();
        Console.WriteLine("listening on 127.0.0.1:" + args[0]);
        while (true)
        {
            var client = listener.AcceptTcpClient();
            new Thread(() => { using (client) new Session(client.GetStream(), cs).Run(); }) { IsBackground = true }.Start();
        }
    }
}

/// <summary>One client connection with its own SQLite connection and transaction.</summary>
class Session
{
    readonly Stream net;
    readonly SqliteConnection db;
    SqliteTransaction tx;
    int packetSize = 4096;
    long txId;

    public Session(Stream stream, string cs)
    {
        net = stream;
        db = new SqliteConnection(cs);
        db.Open();
    }

    public void Run()
    {
        try
        {
            byte[] msg;
            while ((msg = Tds.Read(net, out byte type, out _)) != null)
            {
                var w = new BinaryWriter(new MemoryStream());
                try
                {
                    switch (type)
                    {
                        case Tds.PreLogin: PreLogin(w); break;
                        case Tds.Login7: Login(msg, w); break;
                        case Tds.SqlBatch: Batch(msg, w); break;
                        case Tds.Rpc: Rpc(msg, w); break;
                        case Tds.TransactionManager: Transaction(msg, w); break;
                        case Tds.Attention: w.Done(0xFD, Tds.DoneAttention, -1); break;
                        default: throw new NotSupportedException("TDS message type " + type);
                    }
                }
                catch (Exception ex) when (!(ex is IOException))
                {
                    // What this stand-in does not serve is answered with an error, not a dropped connection.
                    w = new BinaryWriter(new MemoryStream());
                    w.Error(ex.Message);
                    w.Done(0xFD, Tds.DoneError, -1);
                }
                Tds.Send(net, Tds.Reply, ((MemoryStream)w.BaseStream).ToArray(), packetSize);
            }
        }
        catch (IOException) { }
        finally { tx?.Dispose(); db.Dispose(); }
    }

    static void PreLogin(BinaryWriter w)
    {
        // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID (empty), MARS (off), then their data.
        var options = new (byte token, byte[] data)[] { (0, new byte[] { 16, 0, 0x07, 0xD0, 0, 0 }), (1, new byte[] { 2 }), (2, new byte[] { 0 }), (3, new byte[0]), (4, new byte[] { 0 }) };
        int at = options.Length * 5 + 1;
        foreach (var o in options)
        {
            w.Write(o.token); w.Write((byte)(at >> 8)); w.Write((byte)at); w.Write((byte)0); w.Write((byte)o.data.Length);
            at += o.data.Length;
        }
        w.Write((byte)0xFF);
        foreach (var o in options) w.Write(o.data);
    }

    void Login(byte[] msg, BinaryWriter w)
    {
        var asked = BitConverter.ToInt32(msg, 8);
        if (asked >= 512) packetSize = asked;
        w.Token(0xAD, b => { b.Write((byte)1); b.Write(new byte[] { 0x74, 0, 0, 4 }); b.BVarChar("standin"); b.Write(new byte[] { 16, 0, 0, 0 }); });
        // Reports master as the database whatever the login named, where SQL Server switches to
        // the database the login asks for; every connection opens the same SQLite file.
        w.Token(0xE3, b => { b.Write((byte)1); b.BVarChar("master"); b.BVarChar(""); });
        w.Token(0xE3, b => { b.Write((byte)4); b.BVarChar(packetSize.ToString()); b.BVarChar("4096"); });
        w.Token(0xE3, b => { b.Write((byte)7); b.Write((byte)5); b.Write(Tds.Collation); b.Write((byte)0); });
        // The client asked for features: none is acknowledged.
        if ((msg[27] & 0x10) != 0) { w.Write((byte)0xAE); w.Write((byte)0xFF); }
        w.Done(0xFD, 0, -1);
    }

    static BinaryReader AfterHeaders(byte[] msg)
    {
        var r = new BinaryReader(new MemoryStream(msg));
        r.BaseStream.Position = r.ReadUInt32();
        return r;
    }

    void Batch(byte[] msg, BinaryWriter w)
    {
        var r = AfterHeaders(msg);
        var sql = Encoding.Unicode.GetString(r.ReadBytes((int)(msg.Length - r.BaseStream.Position)));
        long count = Execute(sql, new Dictionary<string, object>(), w, 0xFD);
        w.Done(0xFD, count == -2 ? Tds.DoneError : (ushort)0, count);
    }

    class Param { public string Name; public bool Output; public SqlType Type; public object Value; }

    void Rpc(byte[] msg, BinaryWriter w)
    {
        var r = AfterHeaders(msg);
        int nameLength = r.ReadUInt16();
        string proc = nameLength == 0xFFFF ? (r.ReadUInt16() == 10 ? "sp_executesql" : "?") : Encoding.Unicode.GetString(r.ReadBytes(nameLength * 2));
        r.ReadUInt16();
        var ps = new List<Param>();
        while (r.BaseStream.Position < msg.Length)
        {
            var p = new Param { Name = r.BVarChar(), Output = (r.ReadByte() & 1) != 0 };
            p.Type = SqlType.Read(r);
            p.Value = p.Type.ReadValue(r);
            ps.Add(p);
        }
        // A call naming any other procedure gets an error here, whereas SQL Server runs whatever
        // stored procedure an RPC names.
        if (proc != "sp_executesql")
        {
            w.Error("only sp_executesql is served, not " + proc);
            w.Done(0xFE, Tds.DoneError, -1);
            return;
        }
        var values = ps.Skip(2).ToDictionary(p => p.Name, p => p.Value, StringComparer.OrdinalIgnoreCase);
        long count = Execute((string)ps[0].Value, values, w, 0xFF);
        if (count == -2) { w.Done(0xFE, Tds.DoneError, -1); return; }
        if (count >= 0) w.Done(0xFF, Tds.DoneMore, count);
        w.Write((byte)0x79); w.Write(0);
        for (int i = 2; i < ps.Count; i++)
        {
            if (!ps[i].Output) continue;
            w.Write((byte)0xAC); w.Write((ushort)i); w.BVarChar(ps[i].Name); w.Write((byte)1); w.Write(0); w.Write((ushort)0);
            ps[i].Type.Write(w);
            ps[i].Type.WriteValue(w, values[ps[i].Name]);
        }
        w.Done(0xFE, 0, -1);
    }

    void Transaction(byte[] msg, BinaryWriter w)
    {
        var kind = AfterHeaders(msg).ReadUInt16();
        var id = BitConverter.GetBytes(txId);
        // Only begin (5), commit (7) and rollback (8) are served; a save point or any other
        // request gets an error, where SQL Server serves them.
        if (kind == 5)
        {
            // Begins at Serializable whatever isolation level the request carries, where SQL
            // Server applies the requested level.
            tx = db.BeginTransaction(System.Data.IsolationLevel.Serializable);
            id = BitConverter.GetBytes(++txId);
            w.Token(0xE3, b => { b.Write((byte)8); b.Write((byte)8); b.Write(id); b.Write((byte)0); });
        }
        else if (kind == 7 || kind == 8)
        {
            if (kind == 7) tx?.Commit(); else tx?.Rollback();
            tx = null;
            w.Token(0xE3, b => { b.Write((byte)(kind == 7 ? 9 : 10)); b.Write((byte)0); b.Write((byte)8); b.Write(id); });
        }
        else w.Error("transaction request " + kind + " is not served");
        w.Done(0xFD, 0, -1);
    }

    // ---- SQL ----

    class Routine { public string Name, Kind, Body; public string[] Params; }

    /// <summary>
    /// Runs a batch, writing its result sets; returns the rows that it changed, -1 when it changed
    /// none or -2 after an error, which is written too.
    /// </summary>
    long Execute(string sql, Dictionary<string, object> values, BinaryWriter w, byte doneToken)
    {
        try
        {
            var routines = LoadRoutines();
            Match m;
            // CREATE SCHEMA reports success and creates nothing, unlike SQL Server.
            if ((m = Regex.Match(sql, @"^\s*CREATE\s+SCHEMA\b", RegexOptions.IgnoreCase)).Success) return -1;
            // Only a function whose body is BEGIN RETURN expression END is taken. SQL Server also
            // allows statements before the RETURN, and table-valued functions; here those are
            // passed to SQLite as they stand.
            if ((m = Regex.Match(sql, @"^\s*CREATE\s+FUNCTION\s+([\w.\[\]]+)\s*\((.*?)\)\s*RETURNS\s+.+?\s+AS\s+BEGIN\s+RETURN\s*(.*?)\s*;?\s*END\s*;?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline)).Success)
                return Define(m, "function");
            if ((m = Regex.Match(sql, @"^\s*CREATE\s+PROC(?:EDURE)?\s+([\w.\[\]]+)(.*?)\bAS\b\s*(.*?)\s*;?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline)).Success)
                return Define(m, "procedure");
            if ((m = Regex.Match(sql, @"^\s*EXEC(?:UTE)?\s+(?:@(\w+)\s*=\s*)?([\w.\[\]]+)(.*?);?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline)).Success)
                return Exec(m, routines, values, w, doneToken);
            return Run(sql, routines, values, w, doneToken);
        }
        catch (Exception ex) when (ex is SqliteException || ex is FormatException || ex is InvalidCastException || ex is OverflowException)
        {
            w.Error(ex is SqliteException se ? se.Message.Replace("SQLite Error " + se.SqliteErrorCode + ": ", "") : ex.Message);
            return -2;
        }
    }

    static string Name(string name) { return name.Replace("[", "").Replace("]", "").ToLowerInvariant(); }

    long Define(Match m, string kind)
    {
        // Only the parameter names are kept, so declared types and default values are dropped,
        // where SQL Server applies a default when its argument is left out.
        Command("INSERT OR REPLACE INTO __routines(name, kind, params, body) VALUES (@name, @kind, @params, @body)", new Dictionary<string, object> {
            { "@name", Name(m.Groups[1].Value) }, { "@kind", kind }, { "@body", m.Groups[3].Value },
            { "@params", string.Join(",", Regex.Matches(m.Groups[2].Value, @"@\w+").Select(p => p.Value)) } }).ExecuteNonQuery();
        return -1;
    }

    Dictionary<string, Routine> LoadRoutines()
    {
        var all = new Dictionary<string, Routine>();
        using (var r = Command("SELECT name, kind, params, body FROM __routines").ExecuteReader())
            while (r.Read())
                all[r.GetString(0)] = new Routine { Name = r.GetString(0), Kind = r.GetString(1), Params = r.GetString(2).Split(',', StringSplitOptions.RemoveEmptyEntries), Body = r.GetString(3) };
        foreach (var f in all.Values.Where(f => f.Kind == "function"))
            db.CreateFunction<object>(f.Name.Replace('.', '_'), args => Scalar("SELECT " + f.Body, all, Bind(f, args)));
        return all;
    }

    static Dictionary<string, object> Bind(Routine f, IList<object> args)
    {
        var d = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < f.Params.Length && i < args.Count; i++) d[f.Params[i]] = args[i];
        return d;
    }

    SqliteCommand Command(string sql, Dictionary<string, object> values = null)
    {
        var cmd = db.CreateCommand();
        cmd.CommandText = sql;
        cmd.Transaction = tx;
        if (values != null)
            foreach (var v in values) cmd.Parameters.AddWithValue(v.Key, v.Value ?? DBNull.Value);
        return cmd;
    }

    /// <summary>The T-SQL that SQLite lacks, in SQLite's words.</summary>
    static string Translate(string sql, Dictionary<string, Routine> routines)
    {
        sql = Regex.Replace(sql, @"\bISNULL\s*\(", "IFNULL(", RegexOptions.IgnoreCase);
        sql = Regex.Replace(sql, @"\b(n?varchar)\s*\(\s*max\s*\)", "$1", RegexOptions.IgnoreCase);
        foreach (var f in routines.Values.Where(f => f.Kind == "function"))
            sql = Regex.Replace(sql, @"(?<![\w.])" + Regex.Escape(f.Name) + @"\s*\(", f.Name.Replace('.', '_') + "(", RegexOptions.IgnoreCase);
        return sql;
    }

    object Scalar(string sql, Dictionary<string, Routine> routines, Dictionary<string, object> values)
    {
        var v = Command(Translate(sql, routines), values).ExecuteScalar();
        return v is DBNull ? null : v;
    }

    long Exec(Match m, Dictionary<string, Routine> routines, Dictionary<string, object> values, BinaryWriter w, byte doneToken)
    {
        if (!routines.TryGetValue(Name(m.Groups[2].Value), out var proc) || proc.Kind != "procedure")
            throw new SqliteException("Could not find stored procedure '" + m.Groups[2].Value + "'.", 1);
        // Arguments are split at the commas outside quotes and brackets, then evaluated together.
        var args = Regex.Matches(m.Groups[3].Value, @"(?:'[^']*'|\([^()]*\)|[^,'(])+").Select(a => a.Value.Trim()).Where(a => a != "").ToList();
        var named = args.Select(a => Regex.Match(a, @"^@(\w+)\s*=\s*(.+)$", RegexOptions.Singleline)).ToList();
        var given = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        if (args.Count > 0)
            using (var r = Command(Translate("SELECT " + string.Join(", ", args.Select((a, i) => named[i].Success ? named[i].Groups[2].Value : a)), routines), values).ExecuteReader())
            {
                r.Read();
                for (int i = 0; i < args.Count; i++)
                    given[named[i].Success ? "@" + named[i].Groups[1].Value : proc.Params[i]] = r.IsDBNull(i) ? null : r.GetValue(i);
            }
        var body = Regex.Match(proc.Body, @"^(?:BEGIN\b(.*)\bEND|(.*))$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        var parts = Regex.Match(body.Groups[1].Success ? body.Groups[1].Value : body.Groups[2].Value, @"^(.*?)(?:\bRETURN\b\s*(.*?)\s*;?\s*)?$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        // Statements before the final RETURN go to SQLite as one batch, so T-SQL control flow such
        // as IF or DECLARE fails there, where SQL Server runs it.
        long count = parts.Groups[1].Value.Trim() == "" ? -1 : Run(parts.Groups[1].Value, routines, given, w, doneToken);
        var result = parts.Groups[2].Success && parts.Groups[2].Value != "" ? Scalar("SELECT " + parts.Groups[2].Value, routines, given) : 0L;
        if (m.Groups[1].Success) values["@" + m.Groups[1].Value] = Convert.ToInt32(result);
        return count;
    }

    long Run(string sql, Dictionary<string, Routine> routines, Dictionary<string, object> values, BinaryWriter w, byte doneToken)
    {
        using var r = Command(Translate(sql, routines), values).ExecuteReader();
        do
        {
            if (r.FieldCount == 0) continue;
            var rows = new List<object[]>();
            while (r.Read())
            {
                var row = new object[r.FieldCount];
                for (int i = 0; i < row.Length; i++) row[i] = r.IsDBNull(i) ? null : r.GetValue(i);
                rows.Add(row);
            }
            var schema = r.GetSchemaTable();
            var types = new SqlType[r.FieldCount];
            // A computed column that is all null is described as nvarchar(max), where SQL Server
            // gives the expression's own type.
            for (int i = 0; i < types.Length; i++)
            {
                var table = schema.Rows[i]["BaseTableName"] as string;
                types[i] = (string.IsNullOrEmpty(table) ? null : SqlType.Declared(DeclaredType(table, (string)schema.Rows[i]["BaseColumnName"])))
                    ?? SqlType.Of(rows.Select(row => row[i]));
            }
            w.Write((byte)0x81);
            w.Write((ushort)types.Length);
            for (int i = 0; i < types.Length; i++)
            {
                w.Write(0); w.Write((ushort)1);
                types[i].Write(w);
                w.BVarChar(r.GetName(i));
            }
            foreach (var row in rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < row.Length; i++) types[i].WriteValue(w, row[i]);
            }
            w.Done(doneToken, Tds.DoneMore, -1);
        } while (r.NextResult());
        return r.RecordsAffected;
    }

    string DeclaredType(string table, string column)
    {
        return Command("SELECT type FROM pragma_table_info(@t) WHERE name = @c COLLATE NOCASE", new Dictionary<string, object> { { "@t", table }, { "@c", column } }).ExecuteScalar() as string;
    }
}
