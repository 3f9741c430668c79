/*
 * Integration tests drive the backup library and the updater against a real SQL Server and the
 * file system. Each test builds its own catalogs, folders and release, then checks the resulting
 * rows, the files and the status text the updater reports. A recording Progress object is handed
 * to each run and collects the status lines and failure text that the assertions read. The two
 * site tests share UpdateSite. It lays out a release and a script beside the test program and runs
 * the update. A finally block then puts back the site config, marker folder, revision and release
 * folders, whether or not the asserts pass.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using BackupLib;
using Dapper;
using Xunit;

namespace BackEnd.Tests
{
    // The tests need the SQL Server stand-in (SQLSTANDIN_CONNECTION) and run one after the other, as
    // 014's Backup uses one fixed temp folder. The last two update the started site (SITE_URL), this
    // repository's 009_SharedWorkspace, and put back what they change.
    public class UpdaterTests
    {
        /// <summary>
        /// Null when the variable is unset, and the first two tests then return at once and pass
        /// without touching a server.
        /// </summary>
        static readonly string Sql = Environment.GetEnvironmentVariable("SQLSTANDIN_CONNECTION");

        /// <summary>
        /// Records only what the assertions read. Each status text is appended with a trailing
        /// newline, so a run's steps can be matched in order as one string. Failed holds the latest
        /// failure text and stays null when none is reported.
        /// </summary>
        class Progress : IProgress
        {
            public string Failed, Status = "";
            public void IncProgress() { }
            public void SetStatusText(string txt) { Status += txt + "\n"; }
            public void Log(string txt) { }
            public void Done() { }
            public void Failure(string txt) { Failed = txt; }
            public void CloseLog() { }
        }

        /// <summary>
        /// Keeps the server and credentials of Sql and swaps only the catalog name, to t plus a
        /// 32-hex-digit Guid, so each call names a different database and runs don't see each
        /// other's tables.
        /// </summary>
        static string NewDatabase() =>
            new SqlConnectionStringBuilder(Sql) { InitialCatalog = "t" + Guid.NewGuid().ToString("N") }.ConnectionString;

        /// <summary>
        /// Opens a new connection per call and returns the first column of the first row, or null
        /// for statements that return no rows, such as the DDL and inserts here.
        /// </summary>
        static object Run(string connectionstring, string sql)
        {
            using (var conn = new SqlConnection(connectionstring))
            {
                conn.Open();
                return new SqlCommand(sql, conn).ExecuteScalar();
            }
        }

        [Fact]
        public void BackupThenRestoreBringsTheRowsBack()
        {
            if (Sql == null)
                return;
            var db = NewDatabase();
            Run(db, "CREATE TABLE [Items] ([Id] INT IDENTITY(1,1) NOT NULL PRIMARY KEY, [Name] NVARCHAR(50) NULL)");
            Run(db, "CREATE UNIQUE INDEX [IX_Items_Name] ON [Items] ([Name])");
            Run(db, "CREATE TABLE [Notes] ([Id] INT NOT NULL PRIMARY KEY, [Item_Id] INT NOT NULL REFERENCES [Items] ([Id]) ON DELETE CASCADE)");
            Run(db, "INSERT INTO [Items] ([Name]) VALUES (N'kept')");
            Run(db, "INSERT INTO [Notes] ([Id], [Item_Id]) VALUES (1, 1)");
            var zip = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".zip");
            var backup = new Backup { DBConnectionString = db };
            var progress = new Progress();

            // The failure text is passed as the assertion message, so a false result shows why the
            // backup or restore failed.
            Assert.True(backup.DoBackup(zip, progress), progress.Failed);
            // Deleting Items also removes the Notes row through the cascade, so the restore has to
            // bring back both tables.
            Run(db, "DELETE FROM [Items]");
            Assert.True(backup.DoRestore(zip, progress), progress.Failed);
            Assert.Equal("kept", Run(db, "SELECT [Name] FROM [Items] WHERE [Id] = 1"));
            Assert.Equal(1, Run(db, "SELECT [Item_Id] FROM [Notes]"));
            // The index and the foreign key came back with the rows.
            Assert.Equal(2601, Assert.Throws<SqlException>(() => Run(db, "INSERT INTO [Items] ([Name]) VALUES (N'kept')")).Number);
            // The 2601 above is SQL Server's duplicate-key error for a unique index. Here,
            // deleting the item must again empty Notes, which shows the foreign key came back with
            // its ON DELETE CASCADE.
            Run(db, "DELETE FROM [Items]");
            Assert.Equal(0, Run(db, "SELECT COUNT(*) FROM [Notes]"));
            File.Delete(zip);
        }

        [Fact]
        public void RollbackRestoresTheSiteFilesAfterAFailedStep()
        {
            if (Sql == null)
                return;
            // Each run gets its own root under the temp folder, holding the fake site and its
            // backup folder.
            var root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            // The release beside the program: new code and no database scripts. Releases here ship only a
            // folder the live site lacks (UpdaterMarker): runs in parallel share this release folder.
            var release = Path.Combine(ALTALIXUpdater.ALTALIXUpdater.GetProcessDir(), "SharedWorkspace");
            var scripts = Path.Combine(ALTALIXUpdater.ALTALIXUpdater.GetProcessDir(), "Scripts");
            Directory.CreateDirectory(Path.Combine(root, "site", "UpdaterMarker"));
            Directory.CreateDirectory(Path.Combine(release, "UpdaterMarker"));
            Directory.CreateDirectory(scripts);
            File.WriteAllText(Path.Combine(root, "site", "UpdaterMarker", "app.dll"), "old");
            File.WriteAllText(Path.Combine(release, "UpdaterMarker", "app.dll"), "new");
            // A config holding just the SwwConnection entry, pointing at a fresh catalog, is the
            // whole site this run updates.
            var webconfig = Path.Combine(root, "site", "Web.config");
            new XElement("configuration", new XElement("connectionStrings", new XElement("add",
                new XAttribute("name", "SwwConnection"), new XAttribute("connectionString", NewDatabase())))).Save(webconfig);
            var progress = new Progress();

            // Nothing answers on port 9, so the restart after the code update fails.
            new ALTALIXUpdater.ALTALIXUpdater
            {
                WebConfigPath = webconfig, TempDBConnectionString = NewDatabase(), BackupFolder = Path.Combine(root, "backup"),
                MaintenanceMessage = "Down", Progress = progress, ServerUrl = "http://127.0.0.1:9/"
            }.DoUpdate();

            // The status lines show the updater got past the code copy, failed at the restart and
            // then rolled back, in that order. App.dll reading old again and no MaintenanceMessage
            // in the config show that both the files and the maintenance setting were undone.
            Assert.NotNull(progress.Failed);
            Assert.Contains("Updating the code\nRestarting the server\nRolling back", progress.Status);
            Assert.Equal("old", File.ReadAllText(Path.Combine(root, "site", "UpdaterMarker", "app.dll")));
            Assert.DoesNotContain("MaintenanceMessage", File.ReadAllText(webconfig));
            Directory.Delete(release, true);
            Directory.Delete(scripts);
            Directory.Delete(root, true);
        }

        /// <summary>
        /// Climbs four folders from the test program's folder to the sibling 009_SharedWorkspace
        /// project and resolves the path, giving the live site's config that UpdateSite edits.
        /// </summary>
        static readonly string SiteConfig = Path.GetFullPath(Path.Combine(ALTALIXUpdater.ALTALIXUpdater.GetProcessDir(), "../../../../009_SharedWorkspace/Web.config"));
        static readonly string SiteMarker = Path.Combine(Path.GetDirectoryName(SiteConfig), "UpdaterMarker", "marker.txt");

        /// <summary>
        /// Runs 012's update of the started site, reached at ::1 as 012's App.config does, with a
        /// release of one new folder (UpdaterMarker/marker.txt) and one new script; then checks the
        /// site is out of maintenance and passes its self test, and hands the site's database to check.
        /// </summary>
        static Progress UpdateSite(string script, Action<string, string> check)
        {
            var dir = ALTALIXUpdater.ALTALIXUpdater.GetProcessDir();
            var db = new ALTALIXUpdater.WebConfig(SiteConfig).GetDBConnectionString("SwwConnection");
            // The current revision is read first so the finally block can write it back, whatever
            // the update set.
            var revision = (string)Run(db, "SELECT value FROM settings WHERE setting_key='revision'");
            Directory.CreateDirectory(Path.Combine(dir, "SharedWorkspace", "UpdaterMarker"));
            Directory.CreateDirectory(Path.Combine(dir, "Scripts"));
            File.WriteAllText(Path.Combine(dir, "SharedWorkspace", "UpdaterMarker", "marker.txt"), "new");
            // After a successful run the first test expects revision 90000, matching this script's
            // name.
            File.WriteAllText(Path.Combine(dir, "Scripts", "90000-.sql"), script);
            var progress = new Progress();
            // IPv6 literals need brackets in a URL, hence [::1] rather than a bare ::1.
            var url = Site.Url.Replace("127.0.0.1", "[::1]");
            try
            {
                new ALTALIXUpdater.ALTALIXUpdater
                {
                    WebConfigPath = SiteConfig, TempDBConnectionString = NewDatabase(), BackupFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")),
                    MaintenanceMessage = "Updating", Progress = progress, ServerUrl = url
                }.DoUpdate();
                // Maintenance must be off before the site is probed. The probe then tries up to
                // three times, each after a 3 second sleep, and Any stops at the first pass, so a
                // healthy site waits 3 seconds and a failing one 9.
                Assert.DoesNotContain("MaintenanceMessage", File.ReadAllText(SiteConfig));
                // The site answers and its database passes the self test, once it has restarted for its
                // web.config (a request in between may get an empty answer).
                Assert.True(Enumerable.Range(0, 3).Any(_ => { Thread.Sleep(3000); return new ALTALIXUpdater.SelfTest(url).TestIt(); }));
                // check runs before the finally block, so it sees the database and files as the
                // update left them and must undo its own changes, as the first test does by
                // dropping UpdaterTest.
                check(db, revision);
                return progress;
            }
            finally
            {
                // Cleanup runs even when an assertion throws. It turns maintenance off, removes
                // the marker folder, restores the revision read at the start and deletes the
                // release and script folders.
                if (File.ReadAllText(SiteConfig).Contains("MaintenanceMessage"))
                {
                    var config = new ALTALIXUpdater.WebConfig(SiteConfig);
                    config.SetAppSetting("MaintenanceMessage", null);
                    config.Save();
                }
                if (Directory.Exists(Path.GetDirectoryName(SiteMarker)))
                    Directory.Delete(Path.GetDirectoryName(SiteMarker), true);
                // Dapper binds the saved revision as the @revision parameter.
                new SqlConnection(db).Execute("UPDATE settings SET value=@revision WHERE setting_key='revision'", new { revision });
                Directory.Delete(Path.Combine(dir, "SharedWorkspace"), true);
                Directory.Delete(Path.Combine(dir, "Scripts"), true);
            }
        }

        [Fact]
        public void UpdateOfTheStartedSiteBringsTheReleaseCodeAndScript()
        {
            if (Site.Url == null)
                return;
            // The script only creates an empty table, so the site's self test still passes and the
            // update should complete.
            var progress = UpdateSite("CREATE TABLE [UpdaterTest] ([Id] INT NULL)", (db, revision) =>
            {
                Assert.True(File.Exists(SiteMarker));
                Assert.Equal("90000", Run(db, "SELECT value FROM settings WHERE setting_key='revision'"));
                Assert.Equal(0, Run(db, "SELECT COUNT(*) FROM [UpdaterTest]"));
                Run(db, "DROP TABLE [UpdaterTest]");
            });
            Assert.Null(progress.Failed);
        }

        [Fact]
        public void AFailingSelfTestRollsBackCodeAndDatabase()
        {
            if (Site.Url == null)
                return;
            // The self test checks every model's table: TaskUsers is one.
            var progress = UpdateSite("DROP TABLE [TaskUsers]", (db, revision) =>
            {
                // A rollback must undo both halves: the release's marker file is gone from the
                // site, and the revision is the one read before the update.
                Assert.False(File.Exists(SiteMarker));
                Assert.Equal(revision, Run(db, "SELECT value FROM settings WHERE setting_key='revision'"));
            });
            // Here the status ends with the testing step followed by rolling back, unlike the port
            // 9 case, where the restart step failed.
            Assert.StartsWith("Self test failed: FAIL. Model: TaskUser", progress.Failed);
            Assert.Contains("Testing the server\nRolling back", progress.Status);
        }
    }
}
