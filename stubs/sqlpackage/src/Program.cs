// Stand-in for SQL Server's sqlpackage, written for this project with only what 014_BackupLib passes:
// "/a:Export /scs:<connection> /tf:<file>" writes every table of the database (a CREATE TABLE
// statement built from INFORMATION_SCHEMA: column types, lengths, nullability, defaults, identity,
// the primary key and the foreign keys with their ON DELETE rules; its unique indexes from the
// catalog views; and its rows) to the file, a referenced table before the tables that reference it;
// "/a:Import /tcs:<connection> /sf:<file>" creates those tables in an empty database in that order,
// fills them and then makes their unique indexes. The file is a DataSet in XML, not a real bacpac.
// Exit code 0 on success, 1 with the message on standard error otherwise.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace SqlPackage
{
    static class Program
    {
        static int Main(string[] args)
        {
            // Only the short forms /a:, /scs:, /tf:, /tcs: and /sf: are read here, and any other
            // option is ignored. The real sqlpackage also accepts long forms such as /Action: and
            // /SourceConnectionString:.
            string Arg(string name) => args.Where(a => a.StartsWith("/" + name + ":", StringComparison.OrdinalIgnoreCase))
                .Select(a => a.Substring(name.Length + 2)).FirstOrDefault();
            try
            {
                switch (Arg("a"))
                {
                    case "Export": Export(Arg("scs"), Arg("tf")); break;
                    case "Import": Import(Arg("tcs"), Arg("sf")); break;
                    default: throw new ArgumentException("Use /a:Export /scs:<connection> /tf:<file> or /a:Import /tcs:<connection> /sf:<file>");
                }
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }

        static void Export(string connectionstring, string file)
        {
            var data = new DataSet("bacpac");
            var tables = data.Tables.Add("__tables");
            tables.Columns.Add("name");
            tables.Columns.Add("sql");
            tables.Columns.Add("identity", typeof(bool));
            tables.Columns.Add("indexes");
            var rowsOf = new Dictionary<string, object[]>();
            var references = new Dictionary<string, List<string>>();
            using (var conn = new SqlConnection(connectionstring))
            {
                conn.Open();
                // Only base tables are exported. The real sqlpackage also carries views,
                // procedures, functions and the other schema objects of the database.
                var names = Query(conn, "SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_TYPE = 'BASE TABLE'", null);
                foreach (var name in names.Rows.Cast<DataRow>().Select(r => (string)r[0]))
                {
                    var key = Query(conn, "SELECT k.COLUMN_NAME FROM INFORMATION_SCHEMA.TABLE_CONSTRAINTS c JOIN INFORMATION_SCHEMA.KEY_COLUMN_USAGE k " +
                        "ON k.CONSTRAINT_NAME = c.CONSTRAINT_NAME AND k.TABLE_NAME = c.TABLE_NAME " +
                        "WHERE c.CONSTRAINT_TYPE = 'PRIMARY KEY' AND c.TABLE_NAME = @t ORDER BY k.ORDINAL_POSITION", name)
                        .Rows.Cast<DataRow>().Select(k => (string)k[0]).ToList();
                    var columns = Query(conn, "SELECT COLUMN_NAME, DATA_TYPE, CHARACTER_MAXIMUM_LENGTH, NUMERIC_PRECISION, NUMERIC_SCALE, IS_NULLABLE, COLUMN_DEFAULT, " +
                        "COLUMNPROPERTY(OBJECT_ID(TABLE_NAME), COLUMN_NAME, 'IsIdentity') AS IS_IDENTITY FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = @t ORDER BY ORDINAL_POSITION", name)
                        .Rows.Cast<DataRow>().ToList();
                    bool Identity(DataRow c) => Convert.ToInt32(c["IS_IDENTITY"]) == 1;
                    var rows = new DataTable(name);
                    using (var cmd = new SqlCommand("SELECT * FROM " + Quote(name), conn))
                    using (var reader = cmd.ExecuteReader())
                        rows.Load(reader);
                    // Every identity column is written as IDENTITY(1,1), whatever its seed and
                    // increment. Check constraints and non-unique indexes are not carried over.
                    // The real sqlpackage keeps all of these.
                    var defs = columns.Select(c => Quote(c["COLUMN_NAME"]) + " " + TypeOf(c) + (Identity(c) ? " IDENTITY(1,1)" : "") +
                        ((string)c["IS_NULLABLE"] == "YES" ? " NULL" : " NOT NULL") + (c["COLUMN_DEFAULT"] is string d ? " DEFAULT " + d : "") +
                        (key.Count == 1 && key[0] == (string)c["COLUMN_NAME"] ? " PRIMARY KEY" : "")).ToList();
                    if (key.Count > 1)
                        defs.Add("PRIMARY KEY (" + string.Join(", ", key.Select(Quote)) + ")");
                    // Each foreign key: its columns, the table and key columns it references, and its ON DELETE rule.
                    var foreign = Query(conn, "SELECT r.CONSTRAINT_NAME, f.COLUMN_NAME, p.TABLE_NAME, p.COLUMN_NAME, r.DELETE_RULE FROM INFORMATION_SCHEMA.REFERENTIAL_CONSTRAINTS r " +
                        "JOIN INFORMATION_SCHEMA.KEY_COLUMN_USAGE f ON f.CONSTRAINT_NAME = r.CONSTRAINT_NAME " +
                        "JOIN INFORMATION_SCHEMA.KEY_COLUMN_USAGE p ON p.CONSTRAINT_NAME = r.UNIQUE_CONSTRAINT_NAME AND p.ORDINAL_POSITION = f.ORDINAL_POSITION " +
                        "WHERE f.TABLE_NAME = @t ORDER BY r.CONSTRAINT_NAME, f.ORDINAL_POSITION", name).Rows.Cast<DataRow>().GroupBy(r => (string)r[0]).ToList();
                    defs.AddRange(foreign.Select(k => "FOREIGN KEY (" + string.Join(", ", k.Select(r => Quote(r[1]))) + ") REFERENCES " + Quote(k.First()[2]) +
                        " (" + string.Join(", ", k.Select(r => Quote(r[3]))) + ") ON DELETE " + k.First()[4]));
                    references[name] = foreign.Select(k => (string)k.First()[2]).ToList();
                    var unique = Query(conn, "SELECT i.name, COL_NAME(c.object_id, c.column_id) FROM sys.indexes i JOIN sys.index_columns c ON c.object_id = i.object_id AND c.index_id = i.index_id " +
                        "WHERE i.object_id = OBJECT_ID(@t) AND i.is_unique = 1 AND i.is_primary_key = 0 AND i.is_unique_constraint = 0 AND c.key_ordinal > 0 ORDER BY i.name, c.key_ordinal", name)
                        .Rows.Cast<DataRow>().GroupBy(r => (string)r[0]);
                    rowsOf[name] = new object[] { name, "CREATE TABLE " + Quote(name) + " (" + string.Join(", ", defs) + ")", columns.Any(Identity),
                        string.Concat(unique.Select(i => "CREATE UNIQUE INDEX " + Quote(i.Key) + " ON " + Quote(name) + " (" + string.Join(", ", i.Select(r => Quote(r[1]))) + ");")) };
                    data.Tables.Add(rows);
                }
            }
            // A referenced table goes first, so that the import finds each row's reference in place.
            var done = new HashSet<string>();
            void Add(string name)
            {
                if (!done.Add(name)) return;
                // References to tables outside the export are skipped. A table that references
                // itself is stopped by the done set, so it does not recurse.
                foreach (var parent in references[name].Where(references.ContainsKey))
                    Add(parent);
                tables.Rows.Add(rowsOf[name]);
            }
            foreach (var name in rowsOf.Keys.ToList())
                Add(name);
            data.WriteXml(file, XmlWriteMode.WriteSchema);
        }

        static void Import(string connectionstring, string file)
        {
            var data = new DataSet();
            data.ReadXml(file, XmlReadMode.ReadSchema);
            using (var conn = new SqlConnection(connectionstring))
            {
                conn.Open();
                foreach (DataRow t in data.Tables["__tables"].Rows)
                {
                    var name = (string)t["name"];
                    var rows = data.Tables[name];
                    var columns = rows.Columns.Cast<DataColumn>().ToList();
                    Execute(conn, (string)t["sql"]);
                    if ((bool)t["identity"])
                        Execute(conn, "SET IDENTITY_INSERT " + Quote(name) + " ON");
                    var sql = "INSERT INTO " + Quote(name) + " (" + string.Join(", ", columns.Select(c => Quote(c.ColumnName))) +
                        ") VALUES (" + string.Join(", ", columns.Select(c => "@p" + c.Ordinal)) + ")";
                    foreach (DataRow row in rows.Rows)
                    {
                        using (var cmd = new SqlCommand(sql, conn))
                        {
                            foreach (var c in columns)
                                cmd.Parameters.AddWithValue("@p" + c.Ordinal, row[c]);
                            cmd.ExecuteNonQuery();
                        }
                    }
                    if ((bool)t["identity"])
                        Execute(conn, "SET IDENTITY_INSERT " + Quote(name) + " OFF");
                    if (t["indexes"] is string indexes && indexes.Length > 0)
                        Execute(conn, indexes);
                }
            }
        }

        /// <summary>
        /// The column type as written in CREATE TABLE from its INFORMATION_SCHEMA.COLUMNS row, e.g.
        /// "nvarchar(max)" (length -1), "nvarchar(50)", and decimal 18,2 gives "decimal(18,2)".
        /// </summary>
        static string TypeOf(DataRow column)
        {
            var type = (string)column["DATA_TYPE"];
            if (type.EndsWith("char") || type.EndsWith("binary"))
            {
                var length = Convert.ToInt32(column["CHARACTER_MAXIMUM_LENGTH"]);
                return type + "(" + (length == -1 ? "max" : length.ToString()) + ")";
            }
            if (type == "decimal" || type == "numeric")
                return type + "(" + column["NUMERIC_PRECISION"] + "," + column["NUMERIC_SCALE"] + ")";
            return type;
        }

        static string Quote(object name)
        {
            return "[" + ((string)name).Replace("]", "]]") + "]";
        }

        static DataTable Query(SqlConnection conn, string sql, string table)
        {
            using (var cmd = new SqlCommand(sql, conn))
            {
                if (table != null)
                    cmd.Parameters.AddWithValue("@t", table);
                var result = new DataTable();
                new SqlDataAdapter(cmd).Fill(result);
                return result;
            }
        }

        static void Execute(SqlConnection conn, string sql)
        {
            using (var cmd = new SqlCommand(sql, conn))
                cmd.ExecuteNonQuery();
        }
    }
}
