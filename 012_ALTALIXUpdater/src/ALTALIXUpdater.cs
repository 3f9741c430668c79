using System;
using System.Configuration;
using System.IO;
using BackupLib;

namespace ALTALIXUpdater
{
    /// <summary>
    /// Runs the whole update on the calling thread: maintenance mode on, code and database backup, the
    /// release's scripts tried on the temporary database, database and code update, restart and self
    /// test, maintenance mode off. A failing step rolls back code and database, and the site leaves
    /// maintenance mode either way. Each step is a status line in the progress (and so in its log).
    /// </summary>
    public class ALTALIXUpdater
    {
        public string WebConfigPath { get; set; }
        public string TempDBConnectionString { get; set; }
        public string BackupFolder { get; set; }
        public string MaintenanceMessage { get; set; }
        public bool SaveTempDBConnection { get; set; }
        public IProgress Progress { get; set; }

        /// <summary>
        /// The site as reached from this machine, from App.config. 009's MaintenanceController
        /// answers only the loopback address ::1.
        /// </summary>
        public string ServerUrl { get; set; } = ConfigurationManager.AppSettings["ServerUrl"];

        /// <summary>
        /// The release sits beside the program: SharedWorkspace (the site's code) and Scripts (the
        /// numbered database scripts).
        /// </summary>
        public static string GetProcessDir()
        {
            return AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
        }

        public void DoUpdate()
        {
            var databasebackup = BackupFolder.TrimEnd('\\') + "\\database.zip";
            var scriptfolder = GetProcessDir() + "\\Scripts";
            var code = new CodeUpdater(Path.GetDirectoryName(WebConfigPath), BackupFolder);
            string connectionstring = null;
            bool maintenance = false;
            bool dbupdated = false;
            try
            {
                Progress.SetStatusText("Putting the server in maintenance mode");
                var webconfig = new WebConfig(WebConfigPath);
                connectionstring = webconfig.GetDBConnectionString("SwwConnection");
                if (SaveTempDBConnection)
                    webconfig.SetDBConnectionString("TempConnectionString", TempDBConnectionString);
                webconfig.SetAppSetting("MaintenanceMessage", MaintenanceMessage);
                webconfig.Save();
                maintenance = true;
                Progress.IncProgress();

                Progress.SetStatusText("Backing up the code");
                code.BackupCode();
                Progress.IncProgress();

                Progress.SetStatusText("Backing up the database");
                if (!new Backup { DBConnectionString = connectionstring }.DoBackup(databasebackup, new SubProgress(Progress)))
                    throw new Exception("Database backup failed");
                Progress.IncProgress();

                // The temporary database gets a copy of the backup, and the scripts are tried there
                // before they touch the real database.
                Progress.SetStatusText("Trying the database update on the temporary database");
                if (!new Backup { DBConnectionString = TempDBConnectionString }.DoRestore(databasebackup, new SubProgress(Progress)))
                    throw new Exception("Copying the database to the temporary database failed");
                UpdateDatabase(TempDBConnectionString, scriptfolder);
                Progress.IncProgress();

                Progress.SetStatusText("Updating the database");
                dbupdated = true;
                UpdateDatabase(connectionstring, scriptfolder);
                Progress.IncProgress();

                Progress.SetStatusText("Updating the code");
                code.UpdateCode();
                Progress.IncProgress();

                Progress.SetStatusText("Restarting the server");
                new ServerTools(ServerUrl).RestartServer();
                Progress.IncProgress();

                Progress.SetStatusText("Testing the server");
                var selftest = new SelfTest(ServerUrl);
                if (!selftest.TestIt())
                    throw new Exception("Self test failed: " + selftest.Error);
                Progress.IncProgress();

                Progress.SetStatusText("Leaving maintenance mode");
                LeaveMaintenance();
                Progress.IncProgress();
                Progress.CloseLog();
                Progress.Done();
            }
            catch (Exception ex)
            {
                Progress.Log("Error: " + ex.Message);
                Progress.SetStatusText("Rolling back");
                try
                {
                    // RestoreCode does nothing unless UpdateCode started.
                    code.RestoreCode();
                    if (dbupdated && !new Backup { DBConnectionString = connectionstring }.DoRestore(databasebackup, new SubProgress(Progress)))
                        throw new Exception("Database restore failed");
                    if (maintenance)
                        LeaveMaintenance();
                }
                catch (Exception rollbackex)
                {
                    Progress.Log("Rollback failed: " + rollbackex.Message);
                }
                Progress.Failure(ex.Message);
                Progress.CloseLog();
            }
        }

        void UpdateDatabase(string connectionstring, string scriptfolder)
        {
            using (var updater = new DBUpdater.DBUpdater(connectionstring, scriptfolder))
            {
                updater.DoUpdate(int.MaxValue, Progress);
            }
        }

        /// <summary>
        /// Reads web.config again, as a restored code backup has replaced it.
        /// </summary>
        void LeaveMaintenance()
        {
            var webconfig = new WebConfig(WebConfigPath);
            webconfig.SetAppSetting("MaintenanceMessage", null);
            webconfig.Save();
        }
    }
}
