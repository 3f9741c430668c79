using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using BackupLib;
using Xunit;

// The parts keep process-wide state (converter registry, mappers, singletons): one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BackEnd.Tests
{
    /// <summary>The SQL Server stand-in that tests/run starts; null when it is not running.</summary>
    static class StandIn
    {
        public static string Connection => Environment.GetEnvironmentVariable("SQLSTANDIN_CONNECTION");

        /// <summary>A connection string to a new, empty database of the stand-in.</summary>
        public static string FreshDatabase()
        {
            if (Connection == null) return null;
            // A random catalog name gives each call its own database. The 't' prefix makes the
            // name start with a letter rather than a digit.
            return new SqlConnectionStringBuilder(Connection) { InitialCatalog = "t" + Guid.NewGuid().ToString("N") }.ConnectionString;
        }
    }

    public class DatabaseTests : IProgress
    {
        /// <summary>
        /// Collects every Log line for the assertions. The other IProgress members ignore their
        /// calls.
        /// </summary>
        readonly List<string> log = new List<string>();
        public void Log(string txt) => log.Add(txt);
        public void IncProgress() { }
        public void SetStatusText(string txt) { }
        public void Done() { }
        public void Failure(string txt) { }
        public void CloseLog() { }

        static string Folder(params (string name, string sql)[] scripts)
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            foreach (var (name, sql) in scripts) File.WriteAllText(Path.Combine(folder, name), sql);
            return folder;
        }

        static object Scalar(string cs, string sql)
        {
            // Returns the first column of the first row, such as the revision value or a count.
            using (var c = new SqlConnection(cs)) { c.Open(); return new SqlCommand(sql, c).ExecuteScalar(); }
        }

        [Fact]
        public void GetScriptListOrdersNumberedScriptsAndSkipsOthers()
        {
            var cs = StandIn.FreshDatabase(); if (cs == null) return;
            // The expected keys are 8357, 8390 and 8400. So a number before the hyphen counts, and
            // so does a bare number as in 8390.sql. 8400 appears once although two files start
            // with it, and readme.sql, which has no number, is left out.
            var folder = Folder(("8400-.sql", ""), ("8357-.sql", ""), ("8400-add.sql", ""), ("readme.sql", ""), ("8390.sql", ""));
            using (var updater = new DBUpdater.DBUpdater(cs, folder))
                Assert.Equal(new[] { 8357, 8390, 8400 }, updater.GetScriptList().Keys.ToArray());
        }

        [Fact]
        public void AppliesNewScriptsInOrderOnceAndKeepsTheRevisionOnFailure()
        {
            var cs = StandIn.FreshDatabase(); if (cs == null) return;
            var folder = Folder(
                ("8356-.sql", "CREATE TABLE [settings] ([setting_key] NVARCHAR(100) NOT NULL PRIMARY KEY, [value] NVARCHAR(MAX) NULL)\nGO\n"),
                ("8358-.sql", "CREATE TABLE [Steps] ([Name] NVARCHAR(20))\nGO\nINSERT INTO [Steps] VALUES ('a')\nGO\n"),
                ("8359-.sql", "INSERT INTO [Steps] VALUES ('b')\nGO\n"));
            using (var updater = new DBUpdater.DBUpdater(cs, folder))
                Assert.True(updater.DoUpdate(int.MaxValue, this));
            Assert.Equal("8359", Scalar(cs, "SELECT value FROM settings WHERE setting_key='revision'"));
            // Two rows: 'a' from 8358 and 'b' from 8359.
            Assert.Equal(2, Convert.ToInt32(Scalar(cs, "SELECT COUNT(*) FROM [Steps]")));

            // Clearing the log leaves only the second run's lines. No "Running script" line among
            // them means no script was applied twice.
            log.Clear();
            using (var updater = new DBUpdater.DBUpdater(cs, folder))
                updater.DoUpdate(int.MaxValue, this);
            Assert.DoesNotContain(log, l => l.StartsWith("Running script"));

            File.WriteAllText(Path.Combine(folder, "8360-.sql"), "INSERT INTO [Steps] VALUES ('c')\nGO\n");
            File.WriteAllText(Path.Combine(folder, "8361-.sql"), "INSERT INTO [NoSuchTable] VALUES (1)\nGO\n");
            using (var updater = new DBUpdater.DBUpdater(cs, folder))
                Assert.ThrowsAny<Exception>(() => updater.DoUpdate(int.MaxValue, this));
            // 8360 succeeds and 8361 fails on a missing table. The stored revision stays at 8360,
            // so each script's revision is recorded as it completes, not only at the end.
            Assert.Equal("8360", Scalar(cs, "SELECT value FROM settings WHERE setting_key='revision'"));
        }

        [Fact]
        public void SqlExecutorRunsAGoSplitScript()
        {
            var cs = StandIn.FreshDatabase(); if (cs == null) return;
            // The first GO has spaces around it, so a separator line padded with blanks must still
            // split the batches.
            var file = Path.Combine(Folder(("a.sql", "CREATE TABLE [T] ([N] INT)\n  GO  \nINSERT INTO [T] VALUES (1)\nINSERT INTO [T] VALUES (2)\nGO\n")), "a.sql");
            using (var c = new SqlConnection(cs))
            {
                c.Open();
                Assert.True(SqlExecutor.SqlExecutor.ExecuteSQLFileSimple(c, file));
                // The statement splitter keeps an ELSE block whole up to its END.
                File.WriteAllText(file, "IF 1=0\nBEGIN\nINSERT INTO [T] VALUES (100);\nEND\nELSE\nBEGIN\nINSERT INTO [T] VALUES (4);\nINSERT INTO [T] VALUES (8);\nEND\n");
                Assert.True(SqlExecutor.SqlExecutor.ExecuteSQLFile(c, file));
            }
            // 1 + 2 from the first script, plus 4 + 8 from the ELSE block, gives 15. The 100 in
            // the false IF branch never runs.
            Assert.Equal(15, Convert.ToInt32(Scalar(cs, "SELECT SUM([N]) FROM [T]")));
        }
    }
}
