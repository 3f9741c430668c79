using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using System.Threading;
using Dapper;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>The site that tests/run starts with run/start (SITE_URL), and its first admin.</summary>
    public static class Site
    {
        public static readonly string Url = Environment.GetEnvironmentVariable("SITE_URL");
        public static readonly string Email = Environment.GetEnvironmentVariable("SITE_ADMIN_EMAIL");
        public static readonly string Password = Environment.GetEnvironmentVariable("SITE_ADMIN_PASSWORD");
        public static readonly string Connection = Environment.GetEnvironmentVariable("SITE_CONNECTION");

        public static HttpClient Client(CookieContainer cookies = null) =>
            new HttpClient(new HttpClientHandler { CookieContainer = cookies ?? new CookieContainer(), AllowAutoRedirect = false }) { BaseAddress = new Uri(Url) };

        public static HttpResponseMessage Post(HttpClient client, string path, params string[] form)
        {
            var fields = new List<KeyValuePair<string, string>>();
            for (int i = 0; i < form.Length; i += 2) fields.Add(new KeyValuePair<string, string>(form[i], form[i + 1]));
            return client.PostAsync(path, new FormUrlEncodedContent(fields)).Result;
        }

        /// <summary>The anti-forgery token of a form page, read with the client's cookies.</summary>
        public static string FormToken(HttpClient client, string path) =>
            Regex.Match(client.GetStringAsync(path).Result, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]*)\"").Groups[1].Value;
    }

    public class SiteTests
    {
        static HttpResponseMessage PasswordGrant(string password) =>
            Site.Post(Site.Client(), "/oauth", "grant_type", "password", "username", Site.Email, "password", password, "app_id", "SWWebsite");

        [Fact]
        public void FormLoginGivesTheCookieThatOpensTheHomePage()
        {
            if (Site.Url == null) return;
            var client = Site.Client();
            Assert.Equal(HttpStatusCode.Redirect, client.GetAsync("/Home/Index").Result.StatusCode);
            var token = Site.FormToken(client, "/Account/Login");
            var login = Site.Post(client, "/Account/Login", "__RequestVerificationToken", token, "UserName", Site.Email, "Password", Site.Password, "RememberMe", "false");
            Assert.Equal(HttpStatusCode.Redirect, login.StatusCode);
            Assert.Equal(HttpStatusCode.OK, client.GetAsync("/Home/Index").Result.StatusCode);
        }

        [Fact]
        public void PasswordGrantGivesATokenThatCallsTheApi()
        {
            if (Site.Url == null) return;
            var grant = JObject.Parse(PasswordGrant(Site.Password).Content.ReadAsStringAsync().Result);
            Assert.NotNull((string)grant["refresh_token"]);
            var client = Site.Client();
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (string)grant["access_token"]);
            var own = client.PostAsync("/api/user/GetOwnInfo", new StringContent("")).Result;
            Assert.Equal(HttpStatusCode.OK, own.StatusCode);
            Assert.Contains(Site.Email, own.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void AWrongPasswordIsRefusedAndCounted()
        {
            if (Site.Url == null) return;
            const string count = "SELECT ISNULL(SUM([Count]), 0) FROM [FailedLoginAttempts] WHERE [Email]=@email";
            using (var db = new SqlConnection(Site.Connection))
            {
                int before = db.ExecuteScalar<int>(count, new { email = Site.Email });
                Assert.Equal(HttpStatusCode.Unauthorized, PasswordGrant("not-the-password").StatusCode);
                Assert.Equal(before + 1, db.ExecuteScalar<int>(count, new { email = Site.Email }));
                PasswordGrant(Site.Password);
            }
        }

        [Fact]
        public void ErrorReportsWithMarkupAndUnhandledErrorsAreStoredInElmah()
        {
            if (Site.Url == null) return;
            const string rows = "SELECT COUNT(*) FROM [ELMAH_Error] WHERE [Message] LIKE @message";
            var report = "Unexpected token <b> " + Guid.NewGuid();
            using (var db = new SqlConnection(Site.Connection))
            {
                Assert.Equal(HttpStatusCode.OK, Site.Post(Site.Client(), "/Error/LogALTALIXJavaScriptError", "message", report, "stacktrace", "at f").StatusCode);
                Assert.Equal(1, db.ExecuteScalar<int>(rows, new { message = report }));
                // A required parameter left out: the action's binding throws and nothing handles it.
                int before = db.ExecuteScalar<int>(rows, new { message = "%parameter 'folderid'%" });
                Assert.Equal(HttpStatusCode.InternalServerError, Site.Client().GetAsync("/Action/FolderList").Result.StatusCode);
                Assert.Equal(before + 1, db.ExecuteScalar<int>(rows, new { message = "%parameter 'folderid'%" }));
            }
        }

        [Fact]
        public void CronTickRunsTheDueJobs()
        {
            if (Site.Url == null) return;
            var start = DateTime.UtcNow.AddSeconds(-1);
            using (var db = new SqlConnection(Site.Connection))
            {
                // Due again: its last run is set back past its interval (a first tick makes the row).
                db.Execute("UPDATE [CronJobRuns] SET [LastRun]=@old WHERE [Name]='CleanupRefreshTokens'", new { old = start.AddDays(-1) });
                Assert.Equal(HttpStatusCode.OK, Site.Client().GetAsync("/CronJob/Tick").Result.StatusCode);
                Assert.Contains("CleanupRefreshTokens", db.Query<string>("SELECT [Name] FROM [CronJobRuns] WHERE [LastRun] >= @start", new { start }));
            }
        }

        [Fact]
        public void TransferCopiesTheUsersFoldersAndFilesFromTheOldServer()
        {
            if (Site.Url == null) return;
            // A user of the old server's stand-in (its users' folder is WORKSPACEV1_DATA): a subfolder with a text file.
            string old = Environment.GetEnvironmentVariable("WORKSPACEV1_DATA"), email = "old-" + Guid.NewGuid().ToString("N") + "@example.com";
            Directory.CreateDirectory(Path.Combine(old, email, "Sub"));
            File.WriteAllText(Path.Combine(old, email + ".password"), "Old-12345");
            File.WriteAllText(Path.Combine(old, email, "Sub", "notes.txt"), "notes from the old server");

            var client = Site.Client();
            Site.Post(client, "/Account/Login", "__RequestVerificationToken", Site.FormToken(client, "/Account/Login"), "UserName", Site.Email, "Password", Site.Password, "RememberMe", "false");
            string Transfer(string password) => Site.Post(client, "/MySettings/Transfer", "__RequestVerificationToken", Site.FormToken(client, "/MySettings/Transfer"),
                "Email", email, "Password", password).Content.ReadAsStringAsync().Result;
            Assert.Contains("Wrong email or password", Transfer("wrong"));
            Assert.Contains("display-label\">Files", Transfer("Old-12345")); // the Migrating page

            // The copy runs in the background; its folder gets the transfer's name when it is done.
            JToken folder = null;
            for (int i = 0; folder == null && i < 60; i++)
            {
                Thread.Sleep(500);
                folder = JObject.Parse(client.GetStringAsync("/api/folder/Get?depth=3").Result)["ChildFolders"].FirstOrDefault(f => (string)f["Name"] == "Transfer from Shared Workspace");
            }
            Assert.NotNull(folder);
            var file = folder["ChildFolders"].Single(f => (string)f["Name"] == "Sub")["ChildFiles"].Single();
            Assert.Equal("notes.txt", (string)file["Name"]);
            Assert.Equal("notes from the old server", client.GetStringAsync("/api/file/GetPart?Id=" + file["Id"] + "&Part=notes.txt").Result);
        }
    }
}
