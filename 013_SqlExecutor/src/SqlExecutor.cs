/*
 * Splits SQL script text into batches and runs each batch on an already open SqlConnection through
 * ExecuteNonQuery. A string, a file or a stream all reach one of two line-based splitters. The
 * simple one cuts only at lines that read "go". The other one also cuts at lines ending in a
 * semicolon, except inside a block it tracks by its opening keyword. Each batch is trimmed and
 * empty ones are skipped; a failing batch is rethrown as the nested SqlException with the line
 * count and batch text, and batches already run are not undone here.
 */
using System;
using System.IO;
using System.Text;
using System.Data.SqlClient;

namespace SqlExecutor
{
    public class SqlExecutor
    {
        /// <summary>
        /// Executes a single sql command
        /// </summary>
        /// <param name="connection">sql connection</param>
        /// <param name="sql">The SQL</param>
        /// <returns>The number of rows affected.</returns>
        public static int ExecuteSqlCmd(SqlConnection connection, string sql)
        {
            // The result is the affected-row count from ExecuteNonQuery, which is -1 for
            // statements that affect no rows; the batch runners in this class ignore it.
            SqlCommand command = new SqlCommand(String.Empty, connection);
            command.CommandText = sql;
            return command.ExecuteNonQuery();
        }
        /// <summary>
        /// Executes sql 
        /// </summary>
        /// <param name="connection">sql connection</param>
        /// <param name="sql">The SQL</param>
        /// <returns>True if successful. False otherwise.</returns>
        public static bool ExecuteSQL(SqlConnection connection, string sql)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                // leaveOpen is true so disposing the writer does not close the memory stream, and
                // UTF8Encoding(false) writes no byte-order mark ahead of the SQL.
                using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false), 1024, true))
                {
                    writer.Write(sql);
                    writer.Flush();
                }
                // Rewinds after writing; without it the reader would start at the end, see no
                // lines and run nothing.
                stream.Position = 0;
                return ExecuteSQLStream(connection, stream);
            }
        }
        /// <summary>
        /// Executes sql file
        /// </summary>
        /// <param name="connection">sql connection</param>
        /// <param name="path">The path to the sql file</param>
        public static bool ExecuteSQLFile(SqlConnection connection, string path)
        {
            // A missing file throws here, before ExecuteSQLStream's try, so it surfaces as
            // FileNotFoundException rather than the nested SqlException.
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                return ExecuteSQLStream(connection, stream);
            }
        }
        /// <summary>
        /// Executes sql file. 
        /// It assumes that all go words are in a line.
        /// </summary>
        /// <param name="connection">sql connection</param>
        /// <param name="path">The path to the sql file</param>
        public static bool ExecuteSQLFileSimple(SqlConnection connection, string path)
        {
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                return ExecuteSQLStreamSimple(connection, stream);
            }
        }

        /// <summary>
        /// Executes sql file. 
        /// It assumes that all go words are in a line.
        /// </summary>
        /// <param name="connection">sql connection</param>
        /// <param name="stream">The sql file stream</param>
        public static bool ExecuteSQLStreamSimple(SqlConnection connection, FileStream stream)
        {
            try
            {
                // Disposing the reader also closes the stream passed in.
                using (StreamReader reader = new StreamReader(stream))
                {
                    string sql = "";
                    int lineno = 0;
                    while (reader.Peek() >= 0)
                    {
                        string line = reader.ReadLine();
                        lineno++;

                        // Only a line that is exactly "go" after trimming, in any case, ends a
                        // batch; "GO 5" or "go -- x" stays in the SQL.
                        line = line.Trim();
                        if (line.ToLower() == "go")
                        {
                            try
                            {
                                sql = sql.Trim();
                                if (sql.Length > 0)
                                {
                                    ExecuteSqlCmd(connection, sql);
                                }
                            }
                            catch (Exception ex)
                            {
                                // lineno here is the line of the "go" that closed the failing
                                // batch.
                                throw new SqlException("SQL error (line " + lineno + "): " + ex.Message + "\nSQL: " + sql);
                            }
                            finally
                            {
                                sql = "";
                            }
                        }
                        else
                        {
                            if (line.Length > 0)
                            {
                                // Blank lines are dropped, and each kept line gets a leading
                                // newline that the later Trim removes from the first one.
                                sql += "\n" + line;
                            }
                        }
                    }
                    //Perform the rest
                    sql = sql.Trim();
                    // Runs text after the last "go", or the whole script if it has none; lineno is
                    // then the total line count.
                    if (sql.Length > 0)
                    {
                        try
                        {
                            ExecuteSqlCmd(connection, sql);
                        }
                        catch (Exception ex)
                        {
                            throw new SqlException("SQL error (line " + lineno + "): " + ex.Message + "\nSQL: " + sql);
                        }
                    }
                }
            }
            catch (FileNotFoundException ex)
            {
                throw new SqlException("Cannot open file: " + ex.Message);
            }
            return true;
        }
        /// <summary>
        /// Executes sql from a stream
        /// </summary>
        /// <param name="connection">sql connection</param>
        /// <param name="stream">The sql stream</param>
        public static bool ExecuteSQLStream(SqlConnection connection, Stream stream)
        {
            try
            {
                using (StreamReader reader = new StreamReader(stream))
                {
                    string sql = "";
                    // Holds the keyword that ends the current block; while it is non-empty,
                    // semicolons do not split.
                    string go = "";
                    int lineno = 0;
                    while (reader.Peek() >= 0)
                    {
                        string line = reader.ReadLine();
                        lineno++;

                        // Tested on the untrimmed line, so only keywords at column zero open or
                        // close a block. For example, "SET IDENTITY_INSERT t ON;", the inserts and
                        // "SET IDENTITY_INSERT t OFF;" form one batch, because the OFF line clears
                        // the marker before its semicolon is checked.
                        if (go.Length == 0 && line.ToLower().StartsWith("set identity_insert"))
                        {
                            go = "set identity_insert";
                        }
                        else if (go.Length == 0 && line.ToLower().StartsWith("while "))
                        {
                            go = "end";
                        }
                        else if (go.Length == 0 && line.ToLower().StartsWith("if "))
                        {
                            go = "end";
                        }
                        else if (go.Length == 0 && line.ToLower().StartsWith("else"))
                        {
                            go = "end";
                        }
                        else if (go.Length > 0 && line.ToLower().StartsWith(go))
                        {
                            go = "";
                        }
                        line = line.Trim();
                        // A "go" line splits even inside a tracked block.
                        if (line.ToLower() == "go" || (line.EndsWith(";") && go.Length == 0))
                        {

                            if (line.ToLower() == "go")
                            {
                                // A "go" line is not added to the batch and also resets any open
                                // block.
                                go = "";
                            }
                            else
                            {
                                sql += "\n" + line;
                                // The semicolon line is already in the batch, so it is blanked to
                                // keep the append below from adding it twice.
                                line = "";
                            }

                            try
                            {
                                sql = sql.TrimStart();
                                // Any batch whose text starts with the letters "go", in any case,
                                // loses those two letters before it runs.
                                if (sql.ToLower().StartsWith("go"))
                                {
                                    sql = sql.Substring(2);
                                }
                                sql = sql.Trim();
                                if (sql.Length > 0)
                                {
                                    ExecuteSqlCmd(connection, sql);
                                }
                            }
                            catch (Exception ex)
                            {
                                // lineno is the line where the split happened.
                                throw new SqlException("SQL error (line " + lineno + "): " + ex.Message + "\nSQL: " + sql);
                            }
                            finally
                            {
                                sql = "";
                            }
                        }
                        // After a split the line is always empty here, so only lines that did not
                        // end a batch are buffered.
                        if (line.Length > 0)
                        {
                            sql += "\n" + line;
                        }
                    }
                    //Perform the rest
                    sql = sql.TrimStart();
                    // The same leading "go" strip and trim as for split batches apply to the text
                    // after the last split.
                    if (sql.ToLower().StartsWith("go"))
                    {
                        sql = sql.Substring(2);
                    }
                    sql = sql.Trim();
                    if (sql.Length > 0)
                    {
                        try
                        {
                            ExecuteSqlCmd(connection, sql);
                        }
                        catch (Exception ex)
                        {
                            throw new SqlException("SQL error (line " + lineno + "): " + ex.Message + "\nSQL: " + sql);
                        }
                    }
                }
            }
            catch (FileNotFoundException ex)
            {
                throw new SqlException("Cannot open file: " + ex.Message);
            }
            // Only reached when every batch ran, because each failure throws instead of returning
            // false.
            return true;
        }
        /// <summary>
        /// Exception with sql
        /// </summary>
        public class SqlException : Exception
        {
            /// <summary>
            /// Keeps only the message text; the original exception's type and stack trace are not
            /// attached. Inside this class the bare name SqlException refers to this nested type,
            /// not the one in System.Data.SqlClient.
            /// </summary>
            public SqlException(string txt) : base(txt) { }
        }
    }
}
