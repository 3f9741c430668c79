// Stand-in for SQL Server's sqlpackage, written for this project with only what 014_BackupLib passes:
// "/a:Export /scs:<connection> /tf:<file>" writes every table of the database (a CREATE TABLE
// statement built from INFORMATION_SCHEMA: column types, lengths, nullability, defaults, identity
// and the primary key, and its rows) to the
// file; "/a:Import /tcs:<connection> /sf:<file>" creates those tables in an empty database and fills
// them. The file is a DataSet in XML, not a real bacpac. Exit code 0 on success, 1 with the message
// on standard error otherwise.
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
            using (var conn = new SqlConnection(connectionstring))
            {
                conn.Open();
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
                    var defs = columns.Select(c => Quote(c["COLUMN_NAME"]) + " " + TypeOf(c) + (Identity(c) ? " IDENTITY(1,1)" : "") +
                        ((string)c["IS_NULLABLE"] == "YES" ? " NULL" : " NOT NULL") + (c["COLUMN_DEFAULT"] is string d ? " DEFAULT " + d : "") +
                        (key.Count == 1 && key[0] == (string)c["COLUMN_NAME"] ? " PRIMARY KEY" : "")).ToList();
                    if (key.Count > 1)
                        defs.Add("PRIMARY KEY (" + string.Join(", ", key.Select(Quote)) + ")");
                    tables.Rows.Add(name, "CREATE TABLE " + Quote(name) + " (" + string.Join(", ", defs) + ")", columns.Any(Identity));
                    data.Tables.Add(rows);
                }
            }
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
