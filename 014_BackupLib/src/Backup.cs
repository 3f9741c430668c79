/*
 * Backs up a SQL Server database and optional storage files into one zip archive, and restores
 * them from such an archive. DoBackup and DoRestore each create a scratch folder under the system
 * temp path and pass it to the helpers. The database moves through sqlpackage.exe as
 * backup.bacpac, an IStorageBackup reads or writes its files in the same folder, and DotNetZip
 * packs or unpacks the whole folder. Every helper and the child-process output handler report to
 * the IProgress stored by the public call, so that must be set first.
 */
using Ionic.Zip;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;


namespace BackupLib
{
    public class Backup
    {
        /// <summary>
        /// Set at the start of each DoBackup or DoRestore and read by the helpers and by
        /// ShellOutputDataReceived.
        /// </summary>
        protected IProgress progress = null;
        /// <summary>
        /// Set by Initialize to the temp path plus "\_swsbackup_" and then shared by every step of
        /// a run.
        /// </summary>
        protected string tempfolder = null;
        /// <summary>
        /// Used as the sqlpackage source and target and for the SqlConnection in EmptyDatabase; for
        /// sqlpackage, null becomes an empty string.
        /// </summary>
        public string DBConnectionString { get; set; }
        public IStorageBackup StorageBackup { get; set; }

        /// <summary>
        /// Returns true and calls Done on success; on any exception it calls Failure with the
        /// message and returns false. IncProgress runs three times on a full run.
        /// </summary>
        public bool DoBackup(string destinationfile, IProgress progress)
        {
            this.progress = progress;
            // Becomes true only once ZipIt starts. A failure before that leaves an existing file
            // at destinationfile alone.
            bool zipping = false;
            try
            {

                progress.SetStatusText("Initializing backup");
                Initialize();
                progress.SetStatusText("Creating backup of database");
                BackupDatabase(tempfolder + "\\backup.bacpac");
                progress.IncProgress();
                if (StorageBackup != null)
                {
                    progress.SetStatusText("Creating backup of storage");
                    progress.Log("Copying storage files");
                    StorageBackup.BackupStorage(tempfolder);
                }
                progress.IncProgress();
                progress.SetStatusText("Ziping backup");
                progress.Log("Ziping files");
                zipping = true;
                ZipIt(destinationfile);

                progress.IncProgress();
                progress.SetStatusText("Done");
            }
            catch (Exception exp)
            {
                if (zipping)
                    try { File.Delete(destinationfile); } catch { }
                progress.Failure(exp.Message);
                return false;
            }
            finally
            {
                // Runs on both success and failure; errors from the cleanup are swallowed so they
                // can't replace the result.
                try
                {
                    DeleteDir(tempfolder);
                }
                catch { }
            }
            progress.Done();
            return true;
        }

        /// <summary>
        /// Unzips into the scratch folder, imports the bacpac, then lets StorageBackup restore from
        /// what is left.
        /// </summary>
        public bool DoRestore(string sourcefile, IProgress progress)
        {
            this.progress = progress;
            try
            {


                progress.SetStatusText("Initializing backup");
                Initialize();
                progress.SetStatusText("Unzipping backup");
                UnZipIt(sourcefile);
                progress.IncProgress();
                progress.SetStatusText("Restoring database");
                RestoreDatabase(tempfolder + "\\backup.bacpac");
                // Removed before RestoreStorage, so the storage restorer sees only the other
                // extracted files.
                File.Delete(tempfolder + "\\backup.bacpac");
                progress.IncProgress();
                if (StorageBackup != null)
                {
                    progress.SetStatusText("Restoring storage");
                    StorageBackup.RestoreStorage(tempfolder);
                }
                progress.IncProgress();
            }
            catch (Exception exp)
            {
                progress.Failure(exp.Message);
                return false;
            }
            finally
            {
                try
                {
                    DeleteDir(tempfolder);
                }
                catch { }
            }
            progress.Done();
            return true;
        }
        protected void Initialize()
        {
            tempfolder = System.IO.Path.GetTempPath();
            tempfolder = tempfolder.TrimEnd(new char[] { '\\' }) + "\\_swsbackup_";
            System.IO.Directory.CreateDirectory(tempfolder);
        }

        protected string GetProcessDir()
        {
            // Appending a single backslash and cutting at the last one strips the trailing
            // separator, e.g. "C:\app\" becomes "C:\app".
            string exedir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/') + "\\"; // under Mono, Modules[0] is mono itself
            return exedir.Substring(0, exedir.LastIndexOf('\\'));
        }

        /// <summary>
        /// Throws when sqlpackage exits nonzero or leaves no file at dest.
        /// </summary>
        protected void BackupDatabase(string dest)
        {
            progress.SetStatusText("Getting process dir");
            string exedir = GetProcessDir();
            progress.SetStatusText("Done getting process dir");
            // Double quotes in the connection string are backslash-escaped so the /scs value stays
            // one quoted argument.
            string parameters = string.Format("/a:Export /scs:\"{0}\" /tf:\"{1}\"",
                (DBConnectionString ?? "").Replace("\"", "\\\""), dest);
            progress.SetStatusText("Executing: " + exedir + "\\sqlpackage\\sqlpackage.exe");
            var r = ShellExecuteWait(exedir + "\\sqlpackage\\sqlpackage.exe", parameters);
            if (r != 0)
                throw new Exception("Failed making database backup");
            if (!System.IO.File.Exists(dest))
                throw new Exception("Failed making database backup");
        }

        /// <summary>
        /// Empties the target database before the import, so the import runs against a database
        /// with no user tables.
        /// </summary>
        protected void RestoreDatabase(string source)
        {
            if (!System.IO.File.Exists(source))
            {
                throw new Exception("database backup does not exist");
            }
            EmptyDatabase();
            string exedir = GetProcessDir();
            string parameters = string.Format("/a:Import /tcs:\"{0}\" /sf:\"{1}\"",
                (DBConnectionString ?? "").Replace("\"", "\\\""), source);
            var r = ShellExecuteWait(exedir + "\\sqlpackage\\sqlpackage.exe", parameters);
            if (r != 0)
                throw new Exception("Failed restoring database backup");
        }
        /// <summary>
        /// Removes every base table in the connected database; rows of any other TABLE_TYPE are
        /// skipped. Does nothing when GetSchema reports no tables.
        /// </summary>
        protected void EmptyDatabase()
        {
            using (SqlConnection conn = new SqlConnection(DBConnectionString))
            {
                conn.Open();
                string exedir = GetProcessDir();
                DataTable schemaTables = conn.GetSchema("Tables");
                if (schemaTables.Rows.Count > 0)
                {
                    // Runs before any DROP TABLE because SQL Server will not drop a table that a
                    // foreign key still references.
                    SqlExecutor.SqlExecutor.ExecuteSQLFile(conn, exedir + "\\sql\\dropallconstraints.sql");

                    foreach (DataRow t in schemaTables.Rows)
                    {
                        if ((string)t["TABLE_TYPE"] != "BASE TABLE")
                            continue;
                        var schemaname = (string)t["TABLE_SCHEMA"];
                        var tablename = (string)t["TABLE_NAME"];
                        // Doubling "]" keeps bracketed names intact; a table named a]b becomes
                        // [a]]b].
                        var sql = string.Format("DROP TABLE [{0}].[{1}]", schemaname.Replace("]", "]]"), tablename.Replace("]", "]]"));
                        SqlExecutor.SqlExecutor.ExecuteSqlCmd(conn, sql);
                    }
                }
                conn.Close();
            }
        }

        /// <summary>
        /// The archive is built from the scratch folder's contents, so backup.bacpac sits where
        /// UnZipIt and RestoreDatabase expect it.
        /// </summary>
        protected void ZipIt(string destinationfile)
        {
            if (File.Exists(destinationfile))
                File.Delete(destinationfile);
            using (var zip = new ZipFile())
            {
                zip.StatusMessageTextWriter = Console.Out;
                zip.AddDirectory(tempfolder);
                zip.Save(destinationfile);
            }
        }
        protected void UnZipIt(string sourcefile)
        {
            var opt = new ReadOptions() { StatusMessageWriter = Console.Out };
            using (var zip = ZipFile.Read(sourcefile, opt))
            {
                zip.ExtractAll(tempfolder);
            }
        }

        /// <summary>
        /// Always removes subfolders completely; deletemaindir only decides whether the top folder
        /// itself is deleted.
        /// </summary>
        public static void DeleteDir(string path, bool deletemaindir = true)
        {
            DirectoryInfo di = new DirectoryInfo(path);
            foreach (DirectoryInfo dir in di.GetDirectories())
            {
                DeleteDir(dir.FullName);
            }
            foreach (FileInfo file in di.GetFiles())
            {
                File.Delete(file.FullName);
            }
            if (deletemaindir)
                Directory.Delete(path);
        }


        /// <summary>
        /// Runs exe without a window and returns its exit code. UseShellExecute must be false for
        /// the redirection.
        /// </summary>
        protected int ShellExecuteWait(string exe, string arguments)
        {
            Process process = new Process();
            process.StartInfo.FileName = exe;
            process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            process.StartInfo.Arguments = arguments;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.CreateNoWindow = true;
            process.OutputDataReceived += new DataReceivedEventHandler(ShellOutputDataReceived);
            process.ErrorDataReceived += new DataReceivedEventHandler(ShellOutputDataReceived);
            process.Start();
            // Output is read asynchronously line by line, so the child never blocks on a full pipe
            // while this thread waits.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            int r = -1;
            // With asynchronous reads, the parameterless WaitForExit also waits for the redirected
            // streams to finish.
            process.WaitForExit();
            r = process.ExitCode;
            process.Close();
            return r;
        }

        /// <summary>
        /// Forwards each output or error line to progress.Log; at stream end e.Data is null and
        /// that null is passed on.
        /// </summary>
        void ShellOutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            string output = e.Data;
            progress.Log(output);
        }

    }
}
