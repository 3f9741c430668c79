// SQL Server stand-in for this project (TDS over SQLite), written for it: one session's database, its
// T-SQL functions, statements, result sets and transactions.
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

sealed class Engine : IDisposable
{
    readonly SqliteConnection db;
    int tranCount; long desc, schema = -1; bool nocount; // schema: the schema_version the undo triggers were made for
    byte[] Desc => BitConverter.GetBytes(desc);
    Dictionary<string, object> vars; // the running statement's parameters and DECLAREd variables (_VAR, _SETVAR)

    public Engine(string file)
    {
        db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, DefaultTimeout = 15, Pooling = false }.ToString());
        db.Open();
        Sql("PRAGMA journal_mode=WAL; PRAGMA foreign_keys=ON; PRAGMA busy_timeout=15000; CREATE TEMP TABLE _undo (sql TEXT);");
        db.CreateFunction("_TRAN", () => tranCount > 0);
        db.CreateCollation("NOCASE", (x, y) => string.Compare(x, y, StringComparison.OrdinalIgnoreCase)); // case-insensitive beyond ASCII, as SQL Server's *_CI_* collations
        db.CreateFunction("GETDATE", () => Col.DateText(DateTime.Now));
        db.CreateFunction("SYSDATETIME", () => Col.DateText(DateTime.Now));
        db.CreateFunction("GETUTCDATE", () => Col.DateText(DateTime.UtcNow));
        db.CreateFunction("SYSUTCDATETIME", () => Col.DateText(DateTime.UtcNow));
        db.CreateFunction("NEWID", () => Guid.NewGuid().ToString("D").ToUpperInvariant());
        db.CreateFunction("LEN", (object v) => Null(v) ? null : (object)(long)Col.Str(v).TrimEnd(' ').Length, true);
        db.CreateFunction("_CONVERT", (string type, object v) => (Col.Of(type) ?? new Col { Kind = K.Str }).Store(v), true);
        db.CreateFunction("DATEADD", (string unit, object n, object d) => Null(n) || Null(d) ? null : DateAdd(Unit(unit), Col.Dbl(n), Col.Date(d)), true);
        db.CreateFunction("DB_NAME", () => Path.GetFileNameWithoutExtension(file));
        db.CreateFunction("_TYPE", (string decl, long part) => TypePart(decl, part));
        db.CreateFunction("_VAR", (string name) => vars.GetValueOrDefault(name));
        db.CreateFunction("_SETVAR", (string name, object v) => vars[name] = v);
        // The n-th key column of a unique index, made on IFNULL(column, X'') (Rewriter.Statement), as sys.index_columns gives it.
        db.CreateFunction("_INDEXCOL", (string sql, long n) => sql == null ? null : System.Text.RegularExpressions.Regex.Matches(sql, "ifnull\\((.*?), X''\\)")
            .Cast<System.Text.RegularExpressions.Match>().ElementAtOrDefault((int)n)?.Groups[1].Value.Trim().Trim('"').Replace("\"\"", "\""));
        db.CreateFunction("DATEDIFF", (string unit, object a, object b) => Null(a) || Null(b) ? null : (object)DateDiff(Unit(unit), Col.Date(a), Col.Date(b)), true);
    }

    public void Dispose()
    {
        try { Reset(true); } catch (Exception e) { Console.Error.WriteLine(e); } // a closed connection rolls back
        db.Dispose();
    }

    // A declared column type ("nvarchar(50)", "decimal(18,2)", "INTEGER" for an IDENTITY) as INFORMATION_SCHEMA.COLUMNS gives it:
    // 0 DATA_TYPE, 1 CHARACTER_MAXIMUM_LENGTH (-1 for max), 2 NUMERIC_PRECISION, 3 NUMERIC_SCALE.
    static object TypePart(string decl, long part)
    {
        var a = decl.ToLowerInvariant().Split('(', ',', ')'); var type = a[0].Trim() == "integer" ? "int" : a[0].Trim();
        object Arg(int i) => a.Length > i && long.TryParse(a[i], out var n) ? n : null;
        if (part == 0) return type;
        if (part == 1) return type.EndsWith("char") || type.EndsWith("binary") ? Arg(1) ?? -1L : null;
        // NUMERIC_PRECISION and NUMERIC_SCALE come only from a declared decimal or numeric, so
        // int, bigint or float give null here. SQL Server's INFORMATION_SCHEMA gives values for
        // them, such as 10 and 0 for int.
        return type is "decimal" or "numeric" ? Arg((int)part - 1) : null;
    }
    static bool Null(object v) => v is null or DBNull;

    static string Unit(string u) => u.ToLowerInvariant() switch
    {
        "year" or "yy" or "yyyy" => "year", "quarter" or "qq" or "q" => "quarter", "month" or "mm" or "m" => "month",
        "day" or "dd" or "d" or "dayofyear" or "dy" or "y" or "weekday" or "dw" or "w" => "day", "week" or "wk" or "ww" => "week",
        "hour" or "hh" => "hour", "minute" or "mi" or "n" => "minute", "second" or "ss" or "s" => "second", "millisecond" or "ms" => "ms",
        _ => throw new SqlError(155, $"'{u}' is not a recognized datepart option.", 15)
    };

    static object DateAdd(string u, double n, DateTime d)
    {
        // Only the day units keep a fraction. DATEADD(day, 1.5, d) adds 36 hours here, where SQL
        // Server truncates the number to an integer for every datepart and adds one day. Every
        // other unit is truncated as SQL Server does.
        int i = (int)n;
        return Col.DateText(u switch
        {
            "year" => d.AddYears(i), "quarter" => d.AddMonths(3 * i), "month" => d.AddMonths(i), "week" => d.AddDays(7 * i),
            "day" => d.AddDays(n), "hour" => d.AddHours(i), "minute" => d.AddMinutes(i), "second" => d.AddSeconds(i), _ => d.AddMilliseconds(i)
        });
    }

    // Counts the boundaries crossed, as SQL Server does.
    static long DateDiff(string u, DateTime a, DateTime b)
    {
        static long Per(DateTime d, long unit) => d.Ticks / unit;
        // Results are long and are never checked for overflow. SQL Server's DATEDIFF returns int
        // and raises an error when the count does not fit, as milliseconds across more than about
        // 24.8 days do.
        return u switch
        {
            "year" => b.Year - a.Year, "quarter" => b.Year * 4 + (b.Month - 1) / 3 - a.Year * 4 - (a.Month - 1) / 3,
            "month" => b.Year * 12 + b.Month - a.Year * 12 - a.Month, "day" => Per(b, TimeSpan.TicksPerDay) - Per(a, TimeSpan.TicksPerDay),
            "week" => (Per(b, TimeSpan.TicksPerDay) - (int)b.DayOfWeek - Per(a, TimeSpan.TicksPerDay) + (int)a.DayOfWeek) / 7,
            "hour" => Per(b, TimeSpan.TicksPerHour) - Per(a, TimeSpan.TicksPerHour), "minute" => Per(b, TimeSpan.TicksPerMinute) - Per(a, TimeSpan.TicksPerMinute),
            "second" => Per(b, TimeSpan.TicksPerSecond) - Per(a, TimeSpan.TicksPerSecond), _ => Per(b, TimeSpan.TicksPerMillisecond) - Per(a, TimeSpan.TicksPerMillisecond)
        };
    }

    void Sql(string sql) { using var c = db.CreateCommand(); c.CommandText = sql; c.ExecuteNonQuery(); }

    SqliteCommand Command(string sql, Dictionary<string, object> p)
    {
        var c = db.CreateCommand(); c.CommandText = sql;
        foreach (var (k, v) in p) c.Parameters.AddWithValue(k, v ?? DBNull.Value);
        return c;
    }

    // Transactions: BEGIN/COMMIT/ROLLBACK TRAN and the TDS transaction-manager requests. Each statement runs on its own
    // (SQLite autocommit), so SQLite's file-wide write lock is held only while a statement runs and writers on other
    // connections never wait for this transaction; they see its changes before the commit (as READ UNCOMMITTED).
    // While the transaction is open, TEMP triggers of this connection log the statement that undoes each row change
    // in temp._undo; COMMIT drops the log, ROLLBACK runs it newest first. DDL is not undone.
    public void Begin(TdsOut o) { if (tranCount == 0) { Triggers(); desc++; o.Env(8, Desc, []); } tranCount++; }
    public void Commit(TdsOut o, bool all = false)
    {
        if (tranCount == 0) throw new SqlError(3902, "The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.");
        if (all) tranCount = 1;
        if (--tranCount == 0) { Sql("DELETE FROM temp._undo"); o.Env(9, [], Desc); }
    }
    public void Rollback(TdsOut o)
    {
        if (tranCount == 0) throw new SqlError(3903, "The ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.");
        tranCount = 0; o.Env(10, [], Desc); Undo();
    }
    // sp_reset_connection on a pooled connection.
    public void Reset(bool rollback)
    {
        nocount = false;
        if (rollback && tranCount > 0) { tranCount = 0; Undo(); }
    }

    void Undo() // with tranCount 0, so the triggers log nothing
    {
        var undo = new List<string>();
        using (var c = db.CreateCommand())
        {
            c.CommandText = "SELECT sql FROM temp._undo ORDER BY rowid DESC";
            using var r = c.ExecuteReader(); while (r.Read()) undo.Add(r.GetString(0));
        }
        if (undo.Count == 0) return;
        Sql("BEGIN IMMEDIATE");
        try { foreach (var u in undo) Sql(u); Sql("COMMIT"); }
        catch { Sql("ROLLBACK"); throw; }
        finally { Sql("DELETE FROM temp._undo"); }
    }

    // The undo triggers of every table (sqlite_sequence left out: identity values are not given back, as on SQL Server),
    // made again when the schema has changed.
    void Triggers()
    {
        using var c = db.CreateCommand();
        c.CommandText = "PRAGMA schema_version";
        long v = (long)c.ExecuteScalar(); if (v == schema) return;
        static string Q(string n) => "\"" + n.Replace("\"", "\"\"") + "\"";
        static string L(string s) => "'" + s.Replace("'", "''") + "'";
        var sql = new System.Text.StringBuilder();
        c.CommandText = "SELECT name FROM temp.sqlite_master WHERE type = 'trigger'";
        using (var r = c.ExecuteReader()) while (r.Read()) sql.Append($"DROP TRIGGER temp.{Q(r.GetString(0))}; ");
        c.CommandText = "SELECT m.name, p.name FROM sqlite_master m, pragma_table_info(m.name) p WHERE m.type = 'table' AND m.name NOT LIKE 'sqlite%' ORDER BY m.name, p.cid";
        var tables = new List<(string t, string c)>();
        using (var r = c.ExecuteReader()) while (r.Read()) tables.Add((r.GetString(0), r.GetString(1)));
        foreach (var g in tables.GroupBy(x => x.t, x => Q(x.c)))
        {
            var (t, head) = (Q(g.Key), $"ON main.{Q(g.Key)} WHEN _TRAN() BEGIN INSERT INTO _undo VALUES (");
            sql.Append($"CREATE TEMP TRIGGER {Q("_undo_i_" + g.Key)} AFTER INSERT {head}{L($"DELETE FROM {t} WHERE rowid = ")} || NEW.rowid); END; ");
            sql.Append($"CREATE TEMP TRIGGER {Q("_undo_u_" + g.Key)} AFTER UPDATE {head}{L($"UPDATE {t} SET rowid = ")} || OLD.rowid");
            foreach (var col in g) sql.Append($" || {L($", {col} = ")} || quote(OLD.{col})");
            sql.Append(" || ' WHERE rowid = ' || NEW.rowid); END; ");
            sql.Append($"CREATE TEMP TRIGGER {Q("_undo_d_" + g.Key)} AFTER DELETE {head}{L($"INSERT INTO {t} (rowid, {string.Join(", ", g)}) VALUES (")} || OLD.rowid");
            foreach (var col in g) sql.Append($" || ', ' || quote(OLD.{col})");
            sql.Append(" || ')'); END; ");
        }
        if (sql.Length > 0) Sql(sql.ToString());
        schema = v;
    }

    public void Run(string sql, Dictionary<string, object> p, TdsOut o, bool proc)
    {
        foreach (var s in Parser.Parse(Parser.Tokenize(sql))) Exec(s, p, o, proc);
    }

    void Exec(Stmt s, Dictionary<string, object> p, TdsOut o, bool proc)
    {
        switch (s.Kind)
        {
            case "IF":
                using (var c = Command("SELECT CASE WHEN " + new Rewriter().Emit(s.T, 0, s.T.Count) + " THEN 1 ELSE 0 END", p))
                    if ((long)c.ExecuteScalar() == 1) Exec(s.Body[0], p, o, proc);
                    else if (s.Else != null) Exec(s.Else, p, o, proc);
                break;
            case "BLOCK": foreach (var x in s.Body) Exec(x, p, o, proc); break;
            case "BEGINTRAN": Begin(o); break;
            case "COMMIT": Commit(o); break;
            case "ROLLBACK": Rollback(o); break;
            case "SQL": Statement(s.T, p, o, proc); break;
        }
    }

    void Statement(List<Tok> t, Dictionary<string, object> p, TdsOut o, bool proc)
    {
        var v = t[0].U;
        if (v == "SET")
        {
            if (t.Count > 1 && t[1].K == T.Var) throw new SqlError(137, "Variables are not supported by this SQL Server stand-in.");
            if (t.Count > 2 && t[1].Is("NOCOUNT")) nocount = t[2].Is("ON");
            return;
        }
        // PRINT sends nothing back here, where SQL Server returns its text as an informational
        // message. USE is ignored too, so the session stays on this file's database whatever name
        // is given.
        if (v is "PRINT" or "USE") return;
        if (v == "DECLARE") { Declare(t, p); return; }
        if (v is "EXEC" or "EXECUTE" && t.Count > 1 && (t[1].IsOp("(") || t[1].IsName("sp_executesql")))
        {
            var arg = t[2]; // EXEC (@sql), EXEC sp_executesql @sql (or a string)
            if (t.Count != (t[1].IsOp("(") ? 4 : 3) || arg.K is not (T.Var or T.Str)) throw new SqlError(102, "Only EXEC (@sql) and EXEC sp_executesql @sql are supported by this SQL Server stand-in.", 15);
            Run(arg.K == T.Str ? arg.S : Col.Str(p.GetValueOrDefault(arg.S.ToLowerInvariant())) ?? "", [], o, true);
            return;
        }
        if (v is "DECLARE" or "EXEC" or "EXECUTE" or "WHILE" or "RAISERROR" or "THROW" or "MERGE" or "RETURN")
            throw new SqlError(102, $"'{t[0].S}' is not supported by this SQL Server stand-in.", 15);
        bool assign = v == "SELECT" && t.Count > 2 && t[1].K == T.Var && t[2].IsOp("=");
        if (assign) t = Assign(t);
        var rw = new Rewriter(); var sql = rw.Statement(t);
        if (sql == null) return;
        int cur = v switch { "SELECT" or "WITH" => 0xC1, "INSERT" => 0xC3, "DELETE" => 0xC4, "UPDATE" => 0xC5, _ => 0 };
        long count; vars = p;
        using var c = Command(sql, p);
        // DROP TABLE as after dropping every foreign key (SQLite cannot drop one): neither checked nor cascaded.
        bool drop = v == "DROP" && t[1].Is("TABLE");
        if (drop) Sql("PRAGMA foreign_keys=OFF");
        try
        {
            using var r = c.ExecuteReader();
            if (assign) for (count = 0; r.Read(); ) count++;
            else if (r.FieldCount > 0) count = Result(r, rw.Casts, o);
            else { while (r.NextResult()) { } count = r.RecordsAffected; }
        }
        catch (SqliteException e) when (e.SqliteErrorCode == 1) { throw new SqlError(Map(e).Number, $"{e.Message} (as SQLite: {sql})"); }
        finally { if (drop) Sql("PRAGMA foreign_keys=ON"); }
        if (tranCount > 0 && v is "CREATE" or "ALTER" or "DROP") Triggers();
        bool counted = cur != 0 && !nocount;
        o.Done(proc ? 0xFF : 0xFD, 0x01 | (counted ? 0x10 : 0), cur, counted ? Math.Max(count, 0) : 0);
    }

    // DECLARE @v type [= expr], ...: the variables are bound as parameters of the batch's later statements.
    void Declare(List<Tok> t, Dictionary<string, object> p)
    {
        foreach (var (a, b) in Rewriter.Split(t, 1, t.Count))
        {
            int eq = t.FindIndex(a, b - a, x => x.IsOp("=")); object v = null;
            if (eq > 0) using (var c = Command("SELECT " + new Rewriter().Emit(t, eq + 1, b), p)) v = c.ExecuteScalar();
            var type = string.Concat(t[(a + 1)..(eq > 0 ? eq : b)].Where(x => !x.Is("AS")).Select(x => x.S));
            p[t[a].S.ToLowerInvariant()] = (Col.Of(type) ?? new Col { Kind = K.Str }).Store(v);
        }
    }

    // SELECT @v = expr, ... [FROM ...] -> SELECT _SETVAR('@v', expr), ...: set row by row, so @v = @v + x accumulates.
    static List<Tok> Assign(List<Tok> t)
    {
        int end = 1; for (int d = 0; end < t.Count && !(d == 0 && (t[end].Is("FROM") || t[end].Is("WHERE") || t[end].Is("ORDER"))); end++) d += t[end].IsOp("(") ? 1 : t[end].IsOp(")") ? -1 : 0;
        var items = Rewriter.Split(t, 1, end); var names = items.Select(r => t[r.a].S.ToLowerInvariant()).ToHashSet();
        IEnumerable<Tok> Read(int a, int b) => t[a..b].SelectMany(x => x.K == T.Var && names.Contains(x.S.ToLowerInvariant())
            ? [new(T.Word, "_VAR"), new(T.Op, "("), new(T.Str, x.S.ToLowerInvariant()), new(T.Op, ")")] : new[] { x });
        var r = new List<Tok> { t[0] };
        foreach (var (a, b) in items)
        {
            if (r.Count > 1) r.Add(new(T.Op, ","));
            if (t[a].K != T.Var || !t[a + 1].IsOp("=")) throw new SqlError(141, "A SELECT statement that assigns a value to a variable must not be combined with data-retrieval operations.", 15);
            r.AddRange([new(T.Word, "_SETVAR"), new(T.Op, "("), new(T.Str, t[a].S.ToLowerInvariant()), new(T.Op, ",")]); r.AddRange(Read(a + 2, b)); r.Add(new(T.Op, ")"));
        }
        r.AddRange(Read(end, t.Count));
        return r;
    }

    // One result set: the CAST type, else the column's declared type, else a type inferred from the values.
    static long Result(SqliteDataReader r, Dictionary<int, string> casts, TdsOut o)
    {
        int n = r.FieldCount; var decl = new string[n]; var rows = new List<object[]>();
        for (int i = 0; i < n; i++) decl[i] = r.GetDataTypeName(i);
        while (r.Read()) { var a = new object[n]; r.GetValues(a); rows.Add(a); }
        var cols = new Col[n];
        for (int i = 0; i < n; i++)
        {
            var c = casts.TryGetValue(i, out var ct) ? Col.Of(ct) : null;
            if (c == null && decl[i] is not ("INTEGER" or "REAL" or "TEXT" or "BLOB")) c = Col.Of(decl[i]);
            // A column with no CAST and no declared type, such as an expression, is typed from its
            // values. Any text makes it a string; otherwise any real makes it float; otherwise
            // longs all within int range make it int, and larger ones make it bigint. SQL Server
            // types it from the expression instead, so here the type can change with the rows
            // returned.
            if (c == null)
            {
                var vals = rows.Select(x => x[i]).Where(x => !Null(x)).ToList();
                K k = vals.Any(x => x is string) ? K.Str : vals.Any(x => x is double) ? K.F8
                    : vals.Any(x => x is long) ? (vals.OfType<long>().All(x => x is >= int.MinValue and <= int.MaxValue) ? K.I4 : K.I8)
                    : vals.Any(x => x is byte[]) ? K.Bin : K.Str;
                c = new Col { Kind = k };
            }
            // SQL Server's bare decimal means decimal(18,0). Here it becomes precision 38 with the
            // largest scale among the values, capped at 10; for example, 1.25 and 3.5 give (38,2).
            if (c.Kind == K.Dec && c.Prec == 0) // decimal without (p,s) in its declared type: a scale that keeps every value
                (c.Prec, c.Scale) = ((byte)38, (byte)Math.Min(10, rows.Select(x => Null(x[i]) ? 0 : (int)((decimal)Col.Dbl(x[i])).Scale).DefaultIfEmpty().Max()));
            var name = r.GetName(i); c.Name = name.Length > 128 ? name[..128] : name; cols[i] = c;
        }
        var t = new TdsOut(); t.ColMetadata(cols);
        foreach (var row in rows) t.Row(cols, row);
        o.Bytes(t.ToArray());
        while (r.NextResult()) { }
        return rows.Count;
    }

    public static SqlError Map(SqliteException e)
    {
        var m = e.Message;
        // SQLite's primary-key, unique, not-null, and foreign-key or check violations and its busy
        // or locked errors get the numbers SQL Server uses for those cases (2627, 2601, 515, 547,
        // 1222). A few message texts map to 208, 207, 102 or 2714, and everything else gets 50000.
        // The message keeps SQLite's wording, not SQL Server's.
        int n = e.SqliteExtendedErrorCode switch
        {
            1555 => 2627, 2067 => 2601, 1299 => 515, 787 or 275 => 547,
            _ => e.SqliteErrorCode is 5 or 6 ? 1222 : m.Contains("no such table") ? 208 : m.Contains("no such column") ? 207
                : m.Contains("syntax error") ? 102 : m.Contains("already exists") ? 2714 : 50000
        };
        return new SqlError(n, m);
    }
}
