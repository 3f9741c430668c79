using System;
using System.Data.SqlClient;
using System.IO;
using System.Xml.Linq;
using BackupLib;
using Xunit;

namespace BackEnd.Tests
{
    // Both tests need the SQL Server stand-in (SQLSTANDIN_CONNECTION) and run one after the other, as
    // 014's Backup uses one fixed temp folder.
    public class UpdaterTests
    {
        static readonly string Sql = Environment.GetEnvironmentVariable("SQLSTANDIN_CONNECTION");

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

        static string NewDatabase() =>
            new SqlConnectionStringBuilder(Sql) { InitialCatalog = "t" + Guid.NewGuid().ToString("N") }.ConnectionString;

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
            Run(db, "INSERT INTO [Items] ([Name]) VALUES (N'kept')");
            var zip = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".zip");
            var backup = new Backup { DBConnectionString = db };
            var progress = new Progress();

            Assert.True(backup.DoBackup(zip, progress), progress.Failed);
            Run(db, "DELETE FROM [Items]");
            Assert.True(backup.DoRestore(zip, progress), progress.Failed);
            Assert.Equal("kept", Run(db, "SELECT [Name] FROM [Items] WHERE [Id] = 1"));
            File.Delete(zip);
        }

        [Fact]
        public void RollbackRestoresTheSiteFilesAfterAFailedStep()
        {
            if (Sql == null)
                return;
            var root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            // The release beside the program: new code and no database scripts.
            var release = Path.Combine(ALTALIXUpdater.ALTALIXUpdater.GetProcessDir(), "SharedWorkspace");
            var scripts = Path.Combine(ALTALIXUpdater.ALTALIXUpdater.GetProcessDir(), "Scripts");
            Directory.CreateDirectory(Path.Combine(root, "site", "bin"));
            Directory.CreateDirectory(Path.Combine(release, "bin"));
            Directory.CreateDirectory(scripts);
            File.WriteAllText(Path.Combine(root, "site", "bin", "app.dll"), "old");
            File.WriteAllText(Path.Combine(release, "bin", "app.dll"), "new");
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

            Assert.NotNull(progress.Failed);
            Assert.Contains("Updating the code\nRestarting the server\nRolling back", progress.Status);
            Assert.Equal("old", File.ReadAllText(Path.Combine(root, "site", "bin", "app.dll")));
            Assert.DoesNotContain("MaintenanceMessage", File.ReadAllText(webconfig));
            Directory.Delete(release, true);
            Directory.Delete(scripts);
            Directory.Delete(root, true);
        }
    }
}
