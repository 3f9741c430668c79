// SQL Server stand-in for this project (TDS over SQLite), written for it: turns the T-SQL forms the project
// uses into SQLite, runs them on the database's SQLite file and writes the results as TDS tokens.
using System.Text;

namespace SqlServerStandIn;

enum T { Word, Ident, Str, Num, Var, Op }

readonly record struct Tok(T K, string S)
{
    public bool Is(string w) => K == T.Word && string.Equals(S, w, StringComparison.OrdinalIgnoreCase);
    public bool IsName(string w) => K is T.Word or T.Ident && string.Equals(S, w, StringComparison.OrdinalIgnoreCase);
    public bool IsOp(string o) => K == T.Op && S == o;
    public string U => S.ToUpperInvariant();
}

// A parsed T-SQL statement: Kind is SQL, IF, BLOCK, BEGINTRAN, COMMIT, ROLLBACK or NOOP.
sealed class Stmt(string kind, List<Tok> toks)
{
    public string Kind = kind; public List<Tok> T = toks; public List<Stmt> Body = []; public Stmt Else;
}

static class Parser
{
    public static List<Tok> Tokenize(string s)
    {
        var r = new List<Tok>(); int i = 0, n = s.Length;
        while (i < n)
        {
            char c = s[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '-' && i + 1 < n && s[i + 1] == '-') { while (i < n && s[i] != '\n') i++; continue; }
            if (c == '/' && i + 1 < n && s[i + 1] == '*') { int e = s.IndexOf("*/", i + 2); i = e < 0 ? n : e + 2; continue; }
            if ((c == 'N' || c == 'n') && i + 1 < n && s[i + 1] == '\'') { i++; c = '\''; }
            if (c == '\'' || c == '[' || c == '"')
            {
                char close = c == '[' ? ']' : c; var sb = new StringBuilder(); i++;
                while (i < n && (s[i] != close || (i + 1 < n && s[i + 1] == close))) { if (s[i] == close) i++; sb.Append(s[i++]); }
                if (i >= n) throw new SqlError(105, "Unclosed quotation mark after the character string '" + sb + "'.");
                i++; r.Add(new Tok(c == '\'' ? T.Str : T.Ident, sb.ToString())); continue;
            }
            int st = i;
            if (char.IsDigit(c) || (c == '.' && i + 1 < n && char.IsDigit(s[i + 1])))
            {
                if (c == '0' && i + 1 < n && (s[i + 1] == 'x' || s[i + 1] == 'X')) { i += 2; while (i < n && Uri.IsHexDigit(s[i])) i++; }
                else
                {
                    while (i < n && (char.IsDigit(s[i]) || s[i] == '.')) i++;
                    if (i < n && (s[i] == 'e' || s[i] == 'E')) { i++; if (i < n && (s[i] == '+' || s[i] == '-')) i++; while (i < n && char.IsDigit(s[i])) i++; }
                }
                r.Add(new Tok(T.Num, s[st..i])); continue;
            }
            if (c == '@' || char.IsLetter(c) || c == '_' || c == '#')
            {
                i++; while (i < n && (char.IsLetterOrDigit(s[i]) || s[i] is '_' or '@' or '$' or '#')) i++;
                r.Add(new Tok(c == '@' ? T.Var : T.Word, s[st..i])); continue;
            }
            i += i + 1 < n && (s.Substring(i, 2) is "<>" or "!=" or ">=" or "<=" or "||") ? 2 : 1;
            r.Add(new Tok(T.Op, s[st..i]));
        }
        return r;
    }

    public static List<Stmt> Parse(List<Tok> t)
    {
        int p = 0; var r = new List<Stmt>();
        while (One(t, ref p) is { } s) r.Add(s);
        return r;
    }

    static Stmt One(List<Tok> t, ref int p)
    {
        while (p < t.Count && t[p].IsOp(";")) p++;
        if (p >= t.Count) return null;
        var k = t[p]; bool tran = p + 1 < t.Count && (t[p + 1].Is("TRAN") || t[p + 1].Is("TRANSACTION") || t[p + 1].Is("WORK"));
        if (k.Is("IF"))
        {
            p++; var s = new Stmt("IF", Read(t, ref p, "IF"));
            s.Body.Add(One(t, ref p) ?? throw Syntax("IF"));
            while (p < t.Count && t[p].IsOp(";")) p++;
            if (p < t.Count && t[p].Is("ELSE")) { p++; s.Else = One(t, ref p) ?? throw Syntax("ELSE"); }
            return s;
        }
        if (k.Is("BEGIN") && !tran)
        {
            p++; var s = new Stmt("BLOCK", []);
            while (p < t.Count && !t[p].Is("END")) { if (One(t, ref p) is { } x) s.Body.Add(x); }
            if (p >= t.Count) throw Syntax("BEGIN");
            p++; return s;
        }
        if (k.Is("BEGIN") || k.Is("COMMIT") || k.Is("ROLLBACK"))
        {
            p += tran ? 2 : 1;
            if (p < t.Count && t[p].K is T.Word or T.Ident && !t[p].Is("END") && !t[p].Is("ELSE") && !Starts(t, p, "", default)) p++; // transaction name
            return new Stmt(k.Is("BEGIN") ? "BEGINTRAN" : k.U, []);
        }
        // GO is skipped as an empty statement, where SQL Server rejects it in a batch because GO
        // is only a batch separator for client tools.
        if (k.Is("GO")) { p++; return new Stmt("NOOP", []); }
        if (k.Is("ELSE") || k.Is("END")) throw Syntax(k.S);
        p++; var l = Read(t, ref p, k.U); l.Insert(0, k);
        return new Stmt("SQL", l);
    }

    static SqlError Syntax(string near) => new(156, $"Incorrect syntax near the keyword '{near}'.", 15);

    // Reads the tokens of one statement (after its first token) up to the start of the next one.
    static List<Tok> Read(List<Tok> t, ref int p, string head)
    {
        var r = new List<Tok>(); int depth = 0, cases = 0; var seen = new HashSet<string>();
        for (; p < t.Count; p++)
        {
            var k = t[p];
            if (depth == 0 && (r.Count > 0 || head == "IF"))
            {
                if (k.IsOp(";")) { p++; break; }
                if ((k.Is("END") || k.Is("ELSE")) && cases == 0) break;
                if (k.K == T.Word && Starts(t, p, head, r.Count > 0 ? r[^1] : default, seen)) break;
            }
            if (k.IsOp("(")) depth++; else if (k.IsOp(")")) depth--;
            else if (k.Is("CASE")) cases++; else if (k.Is("END") && cases > 0) cases--;
            if (depth == 0 && k.K == T.Word) seen.Add(k.U);
            r.Add(k);
        }
        return r;
    }

    static bool Starts(List<Tok> t, int p, string head, Tok prev, HashSet<string> seen = null)
    {
        var u = t[p].U; seen ??= [];
        bool cte = head == "WITH" && !seen.Overlaps(["SELECT", "INSERT", "UPDATE", "DELETE"]);
        switch (u)
        {
            case "SELECT":
                return !(prev.Is("UNION") || prev.Is("ALL") || prev.Is("EXCEPT") || prev.Is("INTERSECT") || cte
                         || (head == "INSERT" && !seen.Contains("VALUES") && !seen.Contains("SELECT")) || (head == "CREATE" && prev.Is("AS")));
            case "INSERT" or "UPDATE" or "DELETE" or "MERGE": return !(prev.Is("ON") || cte);
            case "SET": return !(head == "UPDATE" && !seen.Contains("SET")) && !prev.Is("DELETE") && !prev.Is("UPDATE");
            case "WITH": return !(p + 1 < t.Count && t[p + 1].IsOp("(")) && head != "ALTER";
            case "DROP": return head != "ALTER";
            case "IF": return !(prev.Is("TABLE") || prev.Is("INDEX")); // DROP TABLE IF EXISTS
            case "CREATE" or "ALTER" or "DECLARE" or "EXEC" or "EXECUTE" or "PRINT" or "TRUNCATE" or "COMMIT" or "ROLLBACK"
                or "USE" or "RETURN" or "BEGIN" or "GO" or "WHILE" or "RAISERROR" or "THROW": return true;
            default: return false;
        }
    }
}

// Rewrites one T-SQL statement into SQLite SQL.
sealed class Rewriter
{
    public Dictionary<int, string> Casts = []; // select-list item -> CAST/CONVERT target type

    static readonly Dictionary<string, string> Views = new(StringComparer.OrdinalIgnoreCase)
    {
        // Built from SQLite's catalog: the column's declared type is the SQL Server one (see Column), _TYPE splits it (Engine).
        ["COLUMNS"] = "(SELECT DB_NAME() AS TABLE_CATALOG, 'dbo' AS TABLE_SCHEMA, m.name COLLATE NOCASE AS TABLE_NAME, p.name COLLATE NOCASE AS COLUMN_NAME, p.cid + 1 AS ORDINAL_POSITION, " +
            "'(' || p.dflt_value || ')' AS COLUMN_DEFAULT, CASE WHEN p.\"notnull\" OR p.pk THEN 'NO' ELSE 'YES' END AS IS_NULLABLE, _TYPE(p.type, 0) AS DATA_TYPE, " +
            "_TYPE(p.type, 1) AS CHARACTER_MAXIMUM_LENGTH, _TYPE(p.type, 2) AS NUMERIC_PRECISION, _TYPE(p.type, 3) AS NUMERIC_SCALE " +
            "FROM sqlite_master m, pragma_table_info(m.name) p WHERE m.type = 'table' AND m.name NOT LIKE 'sqlite%') ",
        ["TABLES"] = "(SELECT DB_NAME() AS TABLE_CATALOG, 'dbo' AS TABLE_SCHEMA, name COLLATE NOCASE AS TABLE_NAME, CASE type WHEN 'view' THEN 'VIEW' ELSE 'BASE TABLE' END AS TABLE_TYPE " +
            "FROM sqlite_master WHERE type IN ('table', 'view') AND name NOT LIKE 'sqlite%') ",
        // Primary keys only (no foreign key can be dropped here: a DROP TABLE ignores them, see Engine); SQLite keeps no constraint name, so it is PK_<table>.
        ["TABLE_CONSTRAINTS"] = "(SELECT DISTINCT DB_NAME() AS CONSTRAINT_CATALOG, 'dbo' AS CONSTRAINT_SCHEMA, 'PK_' || m.name COLLATE NOCASE AS CONSTRAINT_NAME, DB_NAME() AS TABLE_CATALOG, " +
            "'dbo' AS TABLE_SCHEMA, m.name COLLATE NOCASE AS TABLE_NAME, 'PRIMARY KEY' AS CONSTRAINT_TYPE FROM sqlite_master m, pragma_table_info(m.name) p WHERE m.type = 'table' AND p.pk > 0) ",
        ["KEY_COLUMN_USAGE"] = "(SELECT DB_NAME() AS CONSTRAINT_CATALOG, 'dbo' AS CONSTRAINT_SCHEMA, 'PK_' || m.name COLLATE NOCASE AS CONSTRAINT_NAME, DB_NAME() AS TABLE_CATALOG, 'dbo' AS TABLE_SCHEMA, " +
            "m.name COLLATE NOCASE AS TABLE_NAME, p.name COLLATE NOCASE AS COLUMN_NAME, p.pk AS ORDINAL_POSITION FROM sqlite_master m, pragma_table_info(m.name) p WHERE m.type = 'table' AND p.pk > 0 " +
            // and the columns of each foreign key, named FK_<table>_<SQLite's id of the key>
            "UNION ALL SELECT DB_NAME(), 'dbo', 'FK_' || m.name || '_' || f.id, DB_NAME(), 'dbo', m.name, f.\"from\", f.seq + 1 FROM sqlite_master m, pragma_foreign_key_list(m.name) f WHERE m.type = 'table') ",
        // Each foreign key and the primary key it references, with its ON DELETE rule.
        ["REFERENTIAL_CONSTRAINTS"] = "(SELECT DISTINCT DB_NAME() AS CONSTRAINT_CATALOG, 'dbo' AS CONSTRAINT_SCHEMA, 'FK_' || m.name || '_' || f.id COLLATE NOCASE AS CONSTRAINT_NAME, DB_NAME() AS UNIQUE_CONSTRAINT_CATALOG, " +
            "'dbo' AS UNIQUE_CONSTRAINT_SCHEMA, 'PK_' || f.\"table\" COLLATE NOCASE AS UNIQUE_CONSTRAINT_NAME, 'SIMPLE' AS MATCH_OPTION, f.on_update AS UPDATE_RULE, f.on_delete AS DELETE_RULE " +
            "FROM sqlite_master m, pragma_foreign_key_list(m.name) f WHERE m.type = 'table') ",
        // The catalog views of indexes: object_id is the table's rowid in sqlite_master (OBJECT_ID), index_id its place in the table's index list.
        ["sys.indexes"] = "(SELECT m.rowid AS object_id, i.seq + 1 AS index_id, i.name COLLATE NOCASE AS name, i.\"unique\" AS is_unique, i.origin = 'pk' AS is_primary_key, i.origin = 'u' AS is_unique_constraint " +
            "FROM sqlite_master m, pragma_index_list(m.name) i WHERE m.type = 'table') ",
        // A key column of a unique index is an expression here (see Statement): _INDEXCOL reads its column from the index's SQL.
        ["sys.index_columns"] = "(SELECT m.rowid AS object_id, i.seq + 1 AS index_id, c.seqno + 1 AS key_ordinal, (SELECT p.cid + 1 FROM pragma_table_info(m.name) p WHERE p.name = " +
            "ifnull(c.name, _INDEXCOL((SELECT sql FROM sqlite_master WHERE name = i.name), c.seqno)) COLLATE NOCASE) AS column_id FROM sqlite_master m, pragma_index_list(m.name) i, pragma_index_info(i.name) c WHERE m.type = 'table') ",
    };

    public string Statement(List<Tok> t)
    {
        string v = t[0].U, v1 = t.Count > 1 ? t[1].U : "";
        if (v == "CREATE" && v1 == "TABLE") return CreateTable(t);
        if (v == "CREATE" && t.Take(5).Any(x => x.Is("INDEX")))
        {
            int inc = t.FindIndex(x => x.Is("INCLUDE"));
            if (inc > 0) t = [.. t[..inc], .. t[(Match(t, inc + 1) + 1)..]];
            // A unique index holds one NULL per key on SQL Server, any number on SQLite: each key column becomes
            // IFNULL(column, X'') (a value no text or number equals), compared case-insensitively as the columns.
            int a = t.FindIndex(x => x.IsOp("(")), b = Match(t, a);
            if (v1 == "UNIQUE") return Emit(t, 0, a) + "(" + string.Join(", ", Split(t, a + 1, b).Select(r => $"ifnull({Render(t[r.a])}, X'') COLLATE NOCASE {Emit(t, r.a + 1, r.b)}")) + ") " + Emit(t, b + 1, t.Count);
            return Emit(t, 0, t.Count);
        }
        if (v == "ALTER" && v1 == "TABLE") return AlterTable(t);
        if (v == "DROP" && v1 == "INDEX" && t.FindIndex(x => x.Is("ON")) is > 0 and var on) return Emit(t, 0, on);
        // TRUNCATE becomes a plain DELETE, so an AUTOINCREMENT counter keeps counting from the
        // highest id used so far, where SQL Server's TRUNCATE TABLE resets the identity to its
        // seed.
        if (v == "TRUNCATE") return "DELETE FROM " + Emit(t, 2, t.Count);
        if (v == "DELETE" && Delete(t) is { } d) return d;
        int o = v is "INSERT" or "UPDATE" or "DELETE" ? t.FindIndex(x => x.Is("OUTPUT")) : -1;
        if (o > 0)
        {
            int e = o + 1; while (e < t.Count && !(t[e].Is("VALUES") || t[e].Is("SELECT") || t[e].Is("DEFAULT") || t[e].Is("FROM") || t[e].Is("WHERE"))) e++;
            var outp = new List<Tok>(); // OUTPUT INSERTED.x, DELETED.y -> RETURNING x, y
            for (int k = o + 1; k < e; k++) if ((t[k].Is("INSERTED") || t[k].Is("DELETED")) && t[k + 1].IsOp(".")) k++; else outp.Add(t[k]);
            return Emit([.. t[..o], .. t[e..]], 0, t.Count - (e - o)) + " RETURNING " + Emit(outp, 0, outp.Count);
        }
        return Emit(t, 0, t.Count, true);
    }

    // DELETE TOP(n) [FROM] x [FROM x JOIN ...] WHERE ... -> DELETE FROM x WHERE rowid IN (SELECT x.rowid ... LIMIT n)
    string Delete(List<Tok> t)
    {
        int i = 1; string limit = null;
        if (t[1].Is("TOP")) { (limit, i) = Top(t, 1); i++; }
        if (t[i].Is("FROM")) i++;
        if (t[i].IsName("dbo")) i += 2;
        var target = Render(t[i++]); bool join = i < t.Count && t[i].Is("FROM");
        if (limit == null && !join) return null;
        var inner = join ? $"SELECT {target}.rowid FROM {Emit(t, i + 1, t.Count)}" : $"SELECT rowid FROM {target} {Emit(t, i, t.Count)}";
        return $"DELETE FROM {target} WHERE rowid IN ({inner}{(limit != null ? " LIMIT " + limit : "")})";
    }

    string CreateTable(List<Tok> t)
    {
        int i = 2; if (t[i].IsName("dbo")) i += 2;
        var name = Render(t[i]); int a = i + 1, b = Match(t, a);
        var items = Split(t, a + 1, b);
        var ident = items.FirstOrDefault(r => t.Skip(r.a).Take(r.b - r.a).Any(x => x.Is("IDENTITY")));
        string identName = ident.b > 0 ? t[ident.a].S : null;
        var outs = new List<string>();
        foreach (var (s, e) in items)
        {
            var w = t[s].U;
            if (w is "CONSTRAINT" or "PRIMARY" or "UNIQUE" or "FOREIGN" or "CHECK" or "INDEX")
            {
                if (w == "INDEX") continue;
                var item = t[s..e];
                int pk = item.FindIndex(x => x.Is("PRIMARY"));
                if (pk >= 0 && identName != null)
                {
                    var cols = item.Skip(pk).SkipWhile(x => !x.IsOp("(")).Where(x => x.K is T.Word or T.Ident && !x.Is("ASC") && !x.Is("DESC")).ToList();
                    if (cols.Count == 1 && cols[0].IsName(identName)) continue;
                    // With an IDENTITY column, which becomes SQLite's INTEGER PRIMARY KEY, any
                    // other primary key is rewritten as UNIQUE. That key then allows NULLs and
                    // shows in sys.indexes as a unique constraint, not as the table's primary key,
                    // where SQL Server would keep it as the primary key.
                    item[pk] = new Tok(T.Word, "UNIQUE"); item.RemoveAt(pk + 1);
                }
                outs.Add(Emit(item, 0, item.Count));
            }
            else outs.Add(Column(t, s, e, identName));
        }
        return $"CREATE TABLE {name} ({string.Join(", ", outs)})";
    }

    // A column definition: keeps the SQL Server type name (the declared type read back for results).
    string Column(List<Tok> t, int s, int e, string identName)
    {
        var name = Render(t[s]); var type = t[s + 1].S.ToLowerInvariant(); int i = s + 2;
        if (i < e && t[i].IsOp("("))
        {
            int m = Match(t, i);
            if (!t.Skip(i).Take(m - i).Any(x => x.Is("MAX"))) type += "(" + string.Join(",", t[(i + 1)..m].Where(x => x.K == T.Num).Select(x => x.S)) + ")";
            i = m + 1;
        }
        bool isIdent = identName != null && t[s].IsName(identName), collate = false;
        var rest = new List<Tok>();
        for (; i < e; i++)
        {
            var k = t[i];
            // IDENTITY's seed and increment are skipped, so every identity starts at 1 and steps
            // by 1 (SQLite AUTOINCREMENT); SQL Server would honour IDENTITY(100, 5) as 100, 105,
            // 110.
            if (k.Is("IDENTITY")) { if (i + 1 < e && t[i + 1].IsOp("(")) i = Match(t, i + 1); continue; }
            if (k.Is("PRIMARY") && identName != null)
            {
                i++; if (!isIdent) rest.Add(new Tok(T.Word, "UNIQUE")); else if (rest.Count >= 2 && rest[^2].Is("CONSTRAINT")) rest.RemoveRange(rest.Count - 2, 2);
                continue;
            }
            if (k.Is("COLLATE")) collate = true;
            rest.Add(k);
            if (k.Is("DEFAULT") && i + 2 < e && t[i + 1].K == T.Word && t[i + 2].IsOp("("))
            { int m = Match(t, i + 2); rest.Add(new Tok(T.Op, "(")); rest.AddRange(t[(i + 1)..(m + 1)]); rest.Add(new Tok(T.Op, ")")); i = m; }
        }
        if (isIdent) type = "INTEGER PRIMARY KEY AUTOINCREMENT";
        bool text = type.Contains("char") || type.Contains("text") || type is "xml" or "sysname" or "uniqueidentifier";
        return $"{name} {type} {Emit(rest, 0, rest.Count)}{(text && !collate ? " COLLATE NOCASE" : "")}";
    }

    // ALTER TABLE t ADD col type, ... -> one ADD COLUMN each; constraint changes are not kept (SQLite cannot add them).
    string AlterTable(List<Tok> t)
    {
        int i = 2; if (t[i].IsName("dbo")) i += 2;
        var name = Render(t[i]); i++;
        if (t[i].Is("WITH")) i++;
        // ALTER COLUMN, WITH [NO]CHECK and DROP CONSTRAINT are turned into no SQL (null), so a
        // column keeps the type and nullability it was created with, where SQL Server would change
        // them.
        if (t[i].Is("NOCHECK") || t[i].Is("CHECK") || (t[i].Is("ALTER") && t[i + 1].Is("COLUMN"))) return null;
        if (t[i].Is("DROP") && t[i + 1].Is("CONSTRAINT")) return null;
        if (!t[i].Is("ADD")) return Emit(t, 0, t.Count);
        var parts = Split(t, i + 1, t.Count).Where(r => !(t[r.a].Is("CONSTRAINT") || t[r.a].Is("PRIMARY") || t[r.a].Is("FOREIGN") || t[r.a].Is("UNIQUE") || t[r.a].Is("CHECK")));
        var sql = string.Join("; ", parts.Select(r => $"ALTER TABLE {name} ADD COLUMN {Column(t, r.a, r.b, null)}"));
        return sql.Length == 0 ? null : sql;
    }

    public static int Match(List<Tok> t, int i)
    {
        for (int d = 0; i < t.Count; i++) { if (t[i].IsOp("(")) d++; else if (t[i].IsOp(")") && --d == 0) return i; }
        throw new SqlError(102, "Incorrect syntax: missing ')'.", 15);
    }

    public static List<(int a, int b)> Split(List<Tok> t, int a, int b)
    {
        var r = new List<(int, int)>(); int s = a;
        for (int i = a; i < b; i++) { if (t[i].IsOp("(")) i = Match(t, i); else if (t[i].IsOp(",")) { r.Add((s, i)); s = i + 1; } }
        if (b > s) r.Add((s, b));
        return r;
    }

    static string Render(Tok k) => k.K switch
    {
        T.Ident => "\"" + k.S.Replace("\"", "\"\"") + "\"",
        T.Str => "'" + k.S.Replace("'", "''") + "'",
        T.Num when k.S.StartsWith("0x", StringComparison.OrdinalIgnoreCase) => "X'" + k.S[2..] + "'",
        T.Var => k.S.ToLowerInvariant(),
        _ => k.S
    };

    (string, int) Top(List<Tok> t, int i)
    {
        if (t[i + 1].IsOp("(")) { int m = Match(t, i + 1); return (Emit(t, i + 2, m), m); }
        return (Render(t[i + 1]), i + 1);
    }

    public string Emit(List<Tok> t, int a, int b, bool top = false)
    {
        var sb = new StringBuilder(); string limit = null;
        int item = -1; bool star = false, itemStart = false, selSeen = false;
        for (int i = a; i < b; i++)
        {
            var k = t[i]; var prev = i > a ? t[i - 1] : default; bool paren = i + 1 < b && t[i + 1].IsOp("(");
            bool start = itemStart; itemStart = false;
            if (k.IsOp("("))
            {
                int j = Match(t, i);
                if ((prev.Is("UNION") || prev.Is("ALL") || prev.Is("EXCEPT") || prev.Is("INTERSECT")) && t[i + 1].Is("SELECT")) sb.Append(Emit(t, i + 1, j));
                else sb.Append('(').Append(Emit(t, i + 1, j)).Append(") ");
                i = j; continue;
            }
            if (k.IsName("dbo") && i + 2 < b && t[i + 1].IsOp(".")) { i++; continue; }
            if (k.K == T.Word)
            {
                var u = k.U;
                if (u == "WITH" && paren) { i = Match(t, i + 1); continue; }
                if (u is "CLUSTERED" or "NONCLUSTERED" or "ROWGUIDCOL") continue;
                if (u is "ON" or "TEXTIMAGE_ON" && i + 1 < b && t[i + 1].IsName("PRIMARY")) { i++; continue; }
                if (u == "TOP" && (prev.Is("SELECT") || prev.Is("DISTINCT"))) { (limit, i) = Top(t, i); itemStart = start; continue; }
                // Every collation except one whose name contains _CS becomes NOCASE. SQLite's
                // NOCASE folds only ASCII letters, so non-ASCII letters still compare
                // case-sensitively, and accents always count, unlike SQL Server's case-insensitive
                // collations.
                if (u == "COLLATE" && i + 1 < b) { sb.Append(t[++i].S.Contains("_CS", StringComparison.OrdinalIgnoreCase) ? "COLLATE BINARY " : "COLLATE NOCASE "); continue; }
                if (u is "INFORMATION_SCHEMA" or "SYS" && i + 2 < b && t[i + 1].IsOp(".") && Views.TryGetValue((u == "SYS" ? "sys." : "") + t[i + 2].S, out var view)) { sb.Append(view); i += 2; continue; }
                if (u == "CURRENT_TIMESTAMP") { sb.Append("(GETDATE()) "); continue; }
                if (paren && u is not ("UNION" or "ALL" or "EXCEPT" or "INTERSECT")) { i = Func(t, i, b, sb, top && start && !star ? item : -1); continue; }
                if (top && u == "SELECT" && !selSeen) { selSeen = true; item = 0; itemStart = true; }
                else if (top && u is "DISTINCT" && item == 0) itemStart = true;
                else if (top && item >= 0 && u is "FROM" or "WHERE" or "UNION" or "ORDER" or "GROUP" or "INTO") item = -1;
            }
            else if (top && item >= 0 && k.IsOp(",")) { item++; itemStart = true; }
            else if (top && item >= 0 && k.IsOp("*")) star = true;
            // @@IDENTITY and SCOPE_IDENTITY both become SQLite's last_insert_rowid(), which every
            // rowid table sets. So after an insert into a table without an identity column they
            // give that row's rowid, where SQL Server gives NULL.
            if (k.K == T.Var && k.S.Equals("@@IDENTITY", StringComparison.OrdinalIgnoreCase)) { sb.Append("last_insert_rowid() "); continue; }
            if (k.IsOp("+") && (prev.K == T.Str && i > a || i + 1 < b && t[i + 1].K == T.Str)) { sb.Append("|| "); continue; }
            sb.Append(Render(k)).Append(' ');
        }
        if (limit != null) sb.Append("LIMIT ").Append(limit);
        return sb.ToString();
    }

    int Func(List<Tok> t, int i, int b, StringBuilder sb, int item)
    {
        int j = Match(t, i + 1); var u = t[i].U; var args = Split(t, i + 2, j);
        string A(int n) => Emit(t, args[n].a, args[n].b);
        string TypeText(int s, int e) => string.Concat(t[s..e].Select(x => x.S));
        switch (u)
        {
            case "ISNULL": sb.Append($"ifnull({A(0)}, {A(1)}) "); break;
            case "CAST" or "CONVERT":
                {
                    int asAt = i + 2; while (u == "CAST" && asAt < j && !t[asAt].Is("AS")) asAt = t[asAt].IsOp("(") ? Match(t, asAt) + 1 : asAt + 1;
                    var type = u == "CAST" ? TypeText(asAt + 1, j) : TypeText(args[0].a, args[0].b);
                    sb.Append($"_CONVERT('{type}', {(u == "CAST" ? Emit(t, i + 2, asAt) : A(1))}) ");
                    if (item >= 0) Casts[item] = type;
                    break;
                }
            case "DATEADD" or "DATEDIFF":
                sb.Append($"{u}('{t[args[0].a].S}', {string.Join(", ", args.Skip(1).Select(r => Emit(t, r.a, r.b)))}) "); break;
            case "SCOPE_IDENTITY": sb.Append("last_insert_rowid() "); break;
            // Only tables and views are found, and their id is the row's rowid in sqlite_master.
            // SQL Server's OBJECT_ID also finds other objects such as procedures and constraints,
            // and gives NULL for those here.
            case "OBJECT_ID": sb.Append($"(SELECT rowid FROM sqlite_master WHERE {A(0)} COLLATE NOCASE IN (name, 'dbo.' || name) AND type IN ('table', 'view')) "); break;
            case "COLUMNPROPERTY": // IsIdentity: the column an IDENTITY became, INTEGER PRIMARY KEY AUTOINCREMENT (Column)
                // Only the IsIdentity property is answered. Any other property name falls through
                // the CASE without ELSE and gives NULL, where SQL Server supports many more
                // COLUMNPROPERTY properties.
                sb.Append($"(SELECT CASE WHEN {A(2)} = 'IsIdentity' COLLATE NOCASE THEN p.pk = 1 AND p.type = 'INTEGER' AND m.sql LIKE '%AUTOINCREMENT%' END " +
                          $"FROM sqlite_master m, pragma_table_info(m.name) p WHERE m.rowid = {A(0)} AND p.name = {A(1)} COLLATE NOCASE) "); break;
            case "COL_NAME": sb.Append($"(SELECT p.name FROM sqlite_master m, pragma_table_info(m.name) p WHERE m.rowid = {A(0)} AND p.cid + 1 = {A(1)}) "); break;
            case "GETDATE" or "GETUTCDATE" or "SYSDATETIME" or "SYSUTCDATETIME":
                // datetime + n adds days
                if (j + 2 < b && (t[j + 1].IsOp("+") || t[j + 1].IsOp("-")))
                {
                    int m = t[j + 2].IsOp("(") ? Match(t, j + 2) : j + 2;
                    var opnd = t[j + 2].IsOp("(") ? "(" + Emit(t, j + 3, m) + ")" : Render(t[j + 2]);
                    sb.Append($"DATEADD('day', {(t[j + 1].S == "-" ? "-" : "")}{opnd}, {u}()) ");
                    return m;
                }
                sb.Append(u + "() "); break;
            default: sb.Append(t[i].S).Append('(').Append(Emit(t, i + 2, j)).Append(") "); break;
        }
        return j;
    }
}
