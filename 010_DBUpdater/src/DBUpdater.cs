/*
 * Brings a SQL Server database up to a target revision by running numbered .sql scripts from a
 * folder. The constructor opens one connection that every method shares. DoUpdate reads the stored
 * revision through GetRevision and orders the scripts with GetScriptList. It runs each script
 * numbered above the stored revision and at most the target, recording each with SetRevision.
 * DoUpdate closes the connection when it finishes, so further calls need a new instance.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.IO;
using BackupLib;
using SqlExecutor;

namespace DBUpdater
{
    public class DBUpdater : IDisposable
    {
        string scriptfolder = null;
        SqlConnection connection;

        
        /// <summary>
        /// Opens the connection at once, so a bad connection string or an unreachable server throws
        /// from the constructor.
        /// </summary>
        public DBUpdater(string connectionstring,string scriptfolder)
        {
            this.scriptfolder = scriptfolder;
            connection = new SqlConnection(connectionstring);
            connection.Open();
        }

        public void Dispose()
        {
            connection.Dispose();
        }

        /// <summary>
        /// Returns true once every selected script has run, and a script or database failure throws
        /// instead. For example, with stored revision 5, target 7 and scripts 3, 6, 7 and 9, it
        /// runs 6 and then 7.
        /// </summary>
        public bool DoUpdate(int revision, IProgress progress)
        {
            progress.Log("Conneting to database");
            progress.Log("Getting current revision from database");
            int dbrevision = GetRevision();
            progress.Log("Current revision: " + dbrevision);
            int revision_done = dbrevision;
            progress.Log("Creating update script list");
            
            SortedList<int, string> items = GetScriptList();
            foreach (KeyValuePair<int,string> pair in items)
            {
                if (pair.Key > dbrevision && pair.Key <= revision)
                {
                    progress.Log("Running script: " + pair.Value);
                    // A failing script throws here before its SetRevision, so the stored revision
                    // stays at the last script that succeeded.
                    SqlExecutor.SqlExecutor.ExecuteSQLFileSimple(this.connection, pair.Value);
                    revision_done = pair.Key;
                    SetRevision(revision_done);
                }
            }
            
            // Writes the final revision once more, and only when at least one script ran.
            if (revision_done != dbrevision)
            {
                progress.Log("Updating to revison: " + revision_done);
                SetRevision(revision_done);
            }

            connection.Close();
            progress.Log("Done");
            return true;
        }

        /// <summary>
        /// Runs every .sql file in the folder, in the order the file system lists them, with no
        /// revision check, and leaves the connection open.
        /// </summary>
        public bool DoPreUpdate()
        {
            IEnumerable<string> files =Directory.EnumerateFiles(this.scriptfolder, "*.sql");
            foreach (string file in files)
            {
                SqlExecutor.SqlExecutor.ExecuteSQLFileSimple(this.connection, file);
            }
            return true;
        }

        /// <summary>
        /// Reads the revision, stored as text in the settings table. Any failure, such as a missing
        /// row, a missing table or a non-numeric value, returns the fixed fallback number instead.
        /// </summary>
        public int GetRevision()
        {
            try
            {
                string query = @"SELECT value FROM settings WHERE setting_key='revision'";
                using (SqlCommand revcmd = new SqlCommand(query, connection))
                {
                    string rev = (string)revcmd.ExecuteScalar();
                    return int.Parse(rev);
                }
            }
            catch (Exception )
            {
                return 8355;
            }
        }


        /// <summary>
        /// Inserts the revision row only when the update did not change exactly one row.
        /// </summary>
        protected void SetRevision(int revision)
        {
            String query = String.Format(@"UPDATE settings SET value={0} WHERE setting_key='revision'", revision);
            using (SqlCommand revcmd = new SqlCommand(query, connection))
            {

                if (revcmd.ExecuteNonQuery() == 1)
                    return;
            }

            query = String.Format(@"INSERT INTO settings (setting_key,value) VALUES( 'revision',{0})", revision);
            using (SqlCommand revcmd = new SqlCommand(query, connection))
            {
                revcmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Maps script numbers to full paths, taking each number from the file name up to its first
        /// dot with trailing dashes cut. So "0012-.sql" gives 12, while "12-init.sql" fails to
        /// parse and is skipped. Two files with the same number make Add throw.
        /// </summary>
        public SortedList<int, string> GetScriptList()
        {
            SortedList<int, string> items = new SortedList<int, string>();
            DirectoryInfo info = new DirectoryInfo(scriptfolder);
            foreach (FileInfo fi in info.GetFiles("*.sql"))
            {
                int d;
                try
                {
                    d = int.Parse(fi.Name.Substring(0, fi.Name.IndexOf('.')).TrimEnd('-'));
                }
                catch (Exception )
                {
                    continue;
                }


                items.Add(d, fi.FullName);
            }
            return items;
        }
    }
}
