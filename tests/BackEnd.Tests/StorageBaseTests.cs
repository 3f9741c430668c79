using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Claims;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Xml.Linq;
using Dapper;
using DapperExtensions.Mapper;
using ICSharpCode.SharpZipLib.Zip;
using LicenseBase.Db;
using LicenseBase.Db.Action;
using LicenseBase.Db.Model;
using LicenseBase.Security;
using Newtonsoft.Json.Linq;
using OnlineBase;
using OnlineBase.Converter;
using OnlineBase.Security;
using StorageBase.Controllers;
using StorageBase.Db;
using StorageBase.Db.Action;
using StorageBase.Db.Cache;
using StorageBase.Db.Model;
using StorageBase.JSON;
using StorageBase.WorkServerInterface;
using Xunit;

namespace BackEnd.Tests
{
    // 011 against the SQL Server stand-in (SQLSTANDIN_CONNECTION, a database the DBUpdater scripts made);
    // files are kept on Azurite when AZURITE_CONNECTION is set, else in a temp folder.
    public class StorageBaseTests
    {
        static readonly string Sql = Environment.GetEnvironmentVariable("SQLSTANDIN_CONNECTION");
        static readonly string Azurite = Environment.GetEnvironmentVariable("AZURITE_CONNECTION");

        // No work copy is open anywhere: 007's work server is not part of these tests.
        class NoWorkServer : IWorkserver
        {
            public bool RemoveInactiveUsers(Guid docid) => false;
            public bool RenameDocument(Guid docid, string newname) => false;
            public void SaveWorkDocument(Guid docid) { }
            public void ClearDocumentUsers(Guid docid) { }
        }

        internal static bool Setup()
        {
            if (Sql == null)
                return false;
            // As the site does: its mapper and work server (007's WebApiConfig), converters, connections.
            DapperExtensions.DapperExtensions.DefaultMapper = typeof(PluralizedAutoClassMapper<>);
            WorkServerInstance.WorkServer = new NoWorkServer();
            if (!JsonConverterFactory.Instance.ContainsConverterForType(typeof(DbUser)))
                LicenseBase.JsonConverterSetup.RegisterConverters(JsonConverterFactory.Instance);
            if (!JsonConverterFactory.Instance.ContainsConverterForType(typeof(StorageBase.Db.Model.File)))
                StorageBase.JsonConverterSetup.RegisterConverters(JsonConverterFactory.Instance);
            LicenseContext.ConnectionStringName = StorageContext.ConnectionStringName = StorageLockContext.ConnectionStringName = Sql;
            // The scripts' file storage, pointed at Azurite or at a temp folder.
            using (var db = new SqlConnection(Sql))
                db.Execute("UPDATE [Storages] SET [DataCenter]=@dc, [Con1]=@con WHERE [WorkStorage]=0", new
                {
                    dc = (int)(Azurite != null ? EDatacenter.EuropeWest : EDatacenter.LocalHD),
                    con = Azurite ?? Path.Combine(Path.GetTempPath(), "storagebase-tests")
                });
            StorageCache.Instance.Clear();
            return true;
        }

        static DbUser NewUser(Guid customer, bool admin = false) =>
            UserAction.Get(UserAction.CreateUser("u" + Guid.NewGuid().ToString("N") + "@example.com", "Secret-1", "User", true, customer, admin, false, "en").UserId);

        static Guid NewCustomer() => CustomerAction.CreateCustomer("Customer " + Guid.NewGuid()).Id;

        // The file is created first, then written in a transaction, as FileIOAction's write needs one.
        static JSONFile Store(DbUser owner, string name, Guid? folder, byte[] bytes)
        {
            var file = FileAction.CreateNewFile(name, folder, true, owner);
            using (var ta = new StorageTransactionScope())
            {
                using (var dest = new FileIOAction(file.Id).GetWriteStream())
                    dest.Write(bytes, 0, bytes.Length);
                ta.Complete();
            }
            return file;
        }

        static byte[] Read(Guid fileid)
        {
            var read = new MemoryStream();
            using (var source = new FileIOAction(fileid).GetReadStream())
                source.CopyTo(read);
            return read.ToArray();
        }

        // Sharing writes the link of its invitation mail from the request's address, so it runs in one.
        static void Share(Action<List<JSONAccessDescriptor>, bool, string> setSharing, DbUser with)
        {
            HttpContextFactory.SetCurrentContext(new HttpContextWrapper(new HttpContext(new HttpRequest("", "http://localhost/sharedworkspace/", ""), new HttpResponse(TextWriter.Null))));
            try
            {
                setSharing(new List<JSONAccessDescriptor> { new JSONAccessDescriptor { UserId = with.Id, Access = AccessType.Read } }, true, "en");
            }
            finally
            {
                StorageContext.ResetConnection();
                LicenseContext.ResetConnection();
                HttpContextFactory.SetCurrentContext(null);
            }
        }

        [Fact]
        public void StoredFileReadsBackAndIsFoundInItsFolder()
        {
            if (!Setup()) return;
            var owner = NewUser(NewCustomer());
            using (new UserLogin.Scope(owner))
            {
                var folder = FolderAction.CreateNewFolder("Docs", null);
                var bytes = Enumerable.Range(0, 70000).Select(i => (byte)(i * 7)).ToArray();
                var file = Store(owner, "photo.png", folder.Id, bytes);

                Assert.Equal(bytes, Read(file.Id));
                var listed = new FolderAction(folder.Id).GetJsonFolder(2).ChildFiles.Single();
                Assert.Equal(file.Id, listed.Id);
                Assert.Equal(bytes.Length, listed.Size);
            }
        }

        [Fact]
        public void FolderMovesUnderAnotherButNotIntoItsOwnChild()
        {
            if (!Setup()) return;
            var owner = NewUser(NewCustomer());
            using (new UserLogin.Scope(owner))
            {
                var a = FolderAction.CreateNewFolder("A", null);
                var b = FolderAction.CreateNewFolder("B", null);
                var child = FolderAction.CreateNewFolder("A1", a.Id);

                new FolderAction(a.Id).Move(b.Id);
                Assert.Equal(b.Id, new FolderAction(a.Id).Parent_Id);
                Assert.Equal(a.Id, new FolderAction(b.Id).GetJsonFolder(2).ChildFolders.Single().Id);

                Assert.Throws<DBAccess.UpdateNotAllowed>(() => new FolderAction(a.Id).Move(child.Id));
                Assert.Equal(b.Id, new FolderAction(a.Id).Parent_Id);
            }
        }

        [Fact]
        public void ShareGivesReadAccessAndRemovingItTakesItAway()
        {
            if (!Setup()) return;
            var customer = NewCustomer();
            var owner = NewUser(customer);
            var other = NewUser(customer);
            JSONFile file;
            using (new UserLogin.Scope(owner))
            {
                file = Store(owner, "plan.txt", null, new byte[] { 1, 2, 3 });
                Share(new FileSharingAction(file.Id).SetSharing, other);
            }

            using (new UserLogin.Scope(other))
            {
                Assert.Equal(new byte[] { 1, 2, 3 }, Read(file.Id));
                Assert.Throws<DBAccess.UpdateNotAllowed>(() => new FileAction(file.Id).CheckSecurity(AccessType.Write));
            }
            using (new UserLogin.Scope(owner))
                new FileSharingAction(file.Id).RemoveUserAccess(other.Id);
            using (new UserLogin.Scope(other))
                Assert.Throws<DBAccess.ViewNotAllowed>(() => Read(file.Id));
        }

        [Fact]
        public void DeletingASharedFolderOrAGroupTakesItsSharesWithIt()
        {
            if (!Setup()) return;
            var customer = NewCustomer();
            var owner = NewUser(customer, true);
            var other = NewUser(customer);
            using (new UserLogin.Scope(owner))
            {
                var folder = FolderAction.CreateNewFolder("Shared", null);
                Share(new FolderSharingAction(folder.Id).SetSharing, other);
                Assert.Single(StorageContext.Current.GetSharedWithUserOnly(other.Id));
                new FolderAction(folder.Id).Delete();
                Assert.Empty(StorageContext.Current.GetSharedWithUserOnly(other.Id));

                // A group's memberships and the shares made with it go with the group.
                var group = new GroupAction(GroupAction.CreateNewGroup("Team").Id);
                group.AddUsers(new[] { other.Id });
                new FolderSharingAction(FolderAction.CreateNewFolder("Team", null).Id).SetGroupAccess(group.Group.Id, AccessType.Read);
                Assert.Single(StorageContext.Current.GetSharedWithUserOnly(other.Id));
                group.Delete();
                Assert.Empty(StorageContext.Current.GetSharedWithUserOnly(other.Id));
                Assert.Empty(StorageContext.Current.GetAccessDescriptorsForGroup(group.Group.Id));
                Assert.Empty(StorageContext.Current.GetGroupUserIds(group.Group.Id));
            }
        }

        [Fact]
        public void ASecondFolderOfTheSameNameAtTheRootIsRefused()
        {
            if (!Setup()) return;
            using (new UserLogin.Scope(NewUser(NewCustomer())))
            {
                FolderAction.CreateNewFolder("Docs", null);
                Assert.Equal(2601, Assert.Throws<SqlException>(() => FolderAction.CreateNewFolder("Docs", null)).Number);
            }
        }

        [Fact]
        public void UploadPastTheUsersQuotaIsRefused()
        {
            if (!Setup()) return;
            var owner = NewUser(NewCustomer());
            // The login's claims carry the quota, 1 MB here.
            var login = new LicenseBaseUser(new ClaimsPrincipal(new ClaimsIdentity(new[]
            {
                new Claim(ClaimTypes.NameIdentifier, owner.Id.ToString()), new Claim(ClaimTypes.Name, owner.Name),
                new Claim(ClaimTypes.Email, owner.Email), new Claim("Storage", "1"), new Claim("MaxFileCount", "100")
            }, "test")));
            using (new UserLogin.Scope(login))
            {
                Store(owner, "first.bin", null, new byte[700 * 1024]);
                Assert.Equal(HttpStatusCode.Forbidden, Upload(400 * 1024).Result.StatusCode);
                Assert.Single(FileAction.GetFilesByUser(owner.Id));
            }
        }

        // A multipart upload to FileApi.Put that declares its size.
        static Task<HttpResponseMessage> Upload(int size)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, "http://localhost/api/file/put")
            {
                Content = new MultipartFormDataContent { { new ByteArrayContent(new byte[size]), "file", "data.bin" } }
            };
            request.SetConfiguration(new HttpConfiguration());
            return new FileApiController { Request = request }.Put(null, size);
        }
    }

    // 011's download and public maps through the site that tests/run starts (SITE_URL), as its admin.
    public class FileApiTests
    {
        // A map with lists two levels deep, an element outside a list and an attachment that a branch names.
        const string Map = @"<MWDocument3><document build=""6.1""><branch.list><branch text=""A"" file=""attachments\notes.txt""><branch.list>" +
            @"<branch text=""A1""/><branch text=""A2""/></branch.list><note text=""n""/></branch><branch text=""B""/></branch.list></document></MWDocument3>";

        internal static HttpClient Admin() => Bearer(Site.Email, Site.Password);

        static HttpClient Bearer(string email, string password)
        {
            var grant = Site.Post(Site.Client(), "/oauth", "grant_type", "password", "username", email, "password", password, "app_id", "SWWebsite");
            var client = Site.Client();
            client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", (string)JObject.Parse(grant.Content.ReadAsStringAsync().Result)["access_token"]);
            return client;
        }

        // The map zipped as an .mvdx, uploaded with FileApi.Put; the stored file's id.
        internal static string Upload(HttpClient client)
        {
            var mvdx = new MemoryStream();
            using (var zip = new ZipOutputStream(mvdx))
                foreach (var part in new[] { ("MindViewData", Map), ("attachments/notes.txt", "hello") })
                {
                    zip.PutNextEntry(new ZipEntry(part.Item1));
                    var bytes = Encoding.UTF8.GetBytes(part.Item2);
                    zip.Write(bytes, 0, bytes.Length);
                }
            var upload = client.PostAsync("/api/file/Put?folderId=", new MultipartFormDataContent { { new ByteArrayContent(mvdx.ToArray()), "file", "map-" + Guid.NewGuid() + ".mvdx" } }).Result;
            Assert.Equal(HttpStatusCode.OK, upload.StatusCode);
            return (string)JObject.Parse(upload.Content.ReadAsStringAsync().Result)["Id"];
        }

        static XDocument MindViewData(HttpClient client, string path)
        {
            using (var zip = new ZipInputStream(new MemoryStream(client.GetByteArrayAsync(path).Result)))
                for (var entry = zip.GetNextEntry(); entry != null; entry = zip.GetNextEntry())
                    if (entry.Name == "MindViewData") return XDocument.Load(zip);
            return null;
        }

        // The element nesting: names, texts and order.
        static string Shape(XElement e) => e.Name + "[" + (string)e.Attribute("text") + "](" + string.Concat(e.Elements().Select(Shape)) + ")";

        [Fact]
        public void UploadsAreStoredWithinTheLicencesSpaceAndReadBack()
        {
            if (Site.Url == null) return;
            var client = Admin();
            Func<string, HttpResponseMessage> put = query => client.PostAsync("/api/file/Put?folderId=" + query,
                new MultipartFormDataContent { { new StringContent("plain text"), "file", "note-" + Guid.NewGuid() + ".txt" } }).Result;
            var file = JObject.Parse(put("").Content.ReadAsStringAsync().Result);
            Assert.Equal("plain text", client.GetStringAsync("/api/file/GetPart?Id=" + file["Id"] + "&Part=" + file["Name"]).Result);
            Assert.Equal("hello", client.GetStringAsync("/api/file/GetPart?Id=" + Upload(client) + "&Part=attachments%5Cnotes.txt").Result);
            var space = JArray.Parse(client.GetStringAsync("/api/file/GetSpace").Result);
            Assert.True((long)space[0] > (long)space[1] && (long)space[1] > 0);
            Assert.Equal(HttpStatusCode.Forbidden, put("&size=" + ((long)space[0] - (long)space[1] + 1)).StatusCode);
        }

        [Fact]
        public void DownloadGivesTheUploadedHierarchyAndTheExportLinksItsAttachment()
        {
            if (Site.Url == null) return;
            var client = Admin();
            var id = Upload(client);
            Assert.Equal(Shape(XElement.Parse(Map)), Shape(MindViewData(client, "/api/file/Get?Id=" + id).Root));
            var export = MindViewData(client, "/api/file/Get?Id=" + id + "&savemode=SaveMode_BeautifiedForExport");
            Assert.Equal(Shape(XElement.Parse(Map)), Shape(export.Root));
            Assert.Equal("hello", client.GetStringAsync((string)export.Descendants("branch").First().Attribute("file")).Result);
        }

        [Fact]
        public void APublishedMapIsOnThePublicMapsServiceUntilDeleted()
        {
            if (Site.Url == null) return;
            var client = Admin();
            var id = Upload(client);
            Func<string, HttpResponseMessage> publish = name => client.PostAsync("/api/file/Publish",
                new StringContent(new JObject { ["FileId"] = id, ["Pub_Map_File_Name"] = name, ["Language"] = "en" }.ToString(), Encoding.UTF8, "application/json")).Result;
            Assert.Equal("illegalchar", publish("a/b").Headers.GetValues("errorcode").Single());
            var map = JObject.Parse(publish("Public plan").Content.ReadAsStringAsync().Result);
            // The map as the service keeps it, at the address it gave.
            var kept = JObject.Parse(new HttpClient().GetStringAsync((string)map["MapUrl"]).Result);
            Assert.Equal(new[] { (string)map["Container_Id"], id }, new[] { (string)kept["Container_Id"], (string)kept["MindView_File_Id"] });
            var delete = client.PostAsync("/api/file/DeletePublicMaps", new StringContent("[" + map["Id"] + "]", Encoding.UTF8, "application/json")).Result;
            Assert.Equal(HttpStatusCode.OK, delete.StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, new HttpClient().GetAsync((string)map["MapUrl"]).Result.StatusCode);
        }

        // The desktop client: .NET's handler sends the credentials only when a 401 challenge asks for Basic.
        static HttpClient Desktop(string email = null, string password = null)
        {
            var desktop = new HttpClient(new HttpClientHandler { Credentials = new NetworkCredential(email ?? Site.Email, password ?? Site.Password) }) { BaseAddress = new Uri(Site.Url) };
            desktop.DefaultRequestHeaders.UserAgent.ParseAdd("MindView/7.0");
            return desktop;
        }

        [Fact]
        public void TheDesktopClientReadsAPartAndItsChangesWithBasicCredentialsGivenAfterTheChallenge()
        {
            if (Site.Url == null) return;
            var id = Upload(Admin());
            var desktop = Desktop();
            Assert.Contains("attachments\\notes.txt", desktop.GetStringAsync("/Action?action=documentopen&docid=" + id).Result);
            Assert.Equal("hello", desktop.GetStringAsync("/Action?action=documentpart&docid=" + id + "&partname=attachments%5Cnotes.txt").Result);
            var notify = new HttpRequestMessage(HttpMethod.Get, "/Action?action=documentnotify&docid=" + id);
            notify.Headers.Add("Revision", "0");
            Assert.Contains("<users>", desktop.SendAsync(notify).Result.Content.ReadAsStringAsync().Result);
        }

        static JToken Post(HttpClient client, string path, JToken body) =>
            JToken.Parse(client.PostAsync(path, new StringContent(body.ToString(), Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result);

        [Fact]
        public void DeletingAUserTakesTheirFilesSharesAndMembershipsButNotWhileTheirDocumentIsOpen()
        {
            if (Site.Url == null) return;
            var admin = Admin();
            string email = "leaver-" + Guid.NewGuid().ToString("N") + "@example.com", password = "Leaver-12345";
            var userid = (string)Post(admin, "/api/user/Create", new JObject { ["Email"] = email, ["Name"] = "Leaver", ["HasALTALIXAccess"] = true })["UserId"];
            var form = Site.Client();
            var link = MailTests.FromMail(email, "(" + System.Text.RegularExpressions.Regex.Escape(Site.Url) + "/account/ResetPassword\\?guid=[0-9a-f-]{36})");
            Site.Post(form, "/Account/ResetPassword", "__RequestVerificationToken", Site.FormToken(form, link), "Id", link.Substring(link.Length - 36), "NewPassword", password, "ConfirmPassword", password);
            // The user shares a map with the admin; the admin shares a folder with the user and makes them a group member.
            var id = Upload(Bearer(email, password));
            Post(Bearer(email, password), "/api/file/SetSharing?Id=" + id, new JArray { new JObject { ["UserId"] = Post(admin, "/api/user/GetOwnInfo", "")["UserId"], ["Access"] = 1 } });
            var folder = (string)Post(admin, "/api/folder/Create", new JObject { ["Name"] = "For " + email })["Id"];
            Post(admin, "/api/folder/SetSharing?Id=" + folder, new JArray { new JObject { ["UserId"] = userid, ["Access"] = 2 } });
            Post(admin, "/api/group/AddUsers", new JObject { ["Id"] = Post(admin, "/api/group/Create", new JObject { ["Name"] = email })["Id"], ["UserIds"] = new JArray { userid } });
            Func<int> rows = () => new SqlConnection(Site.Connection).ExecuteScalar<int>("SELECT (SELECT COUNT(*) FROM [Users] WHERE [Id]=@u) + (SELECT COUNT(*) FROM [Files] WHERE [User_Id]=@u) + " +
                "(SELECT COUNT(*) FROM [Folders] WHERE [User_Id]=@u) + (SELECT COUNT(*) FROM [Accessdescriptors] WHERE [User_Id]=@u OR [File_Id]=@f) + (SELECT COUNT(*) FROM [GroupUsers] WHERE [User_Id]=@u)",
                new { u = Guid.Parse(userid), f = Guid.Parse(id) });
            Assert.Equal(5, rows());
            // A user who is no admin deletes nobody.
            var other = (string)Post(admin, "/api/user/Create", new JObject { ["Email"] = "other-" + email, ["Name"] = "Other" })["UserId"];
            Assert.NotEqual(HttpStatusCode.OK, Bearer(email, password).GetAsync("/api/user/Delete?userid=" + other).Result.StatusCode);
            Assert.Equal(1, new SqlConnection(Site.Connection).ExecuteScalar<int>("SELECT COUNT(*) FROM [Users] WHERE [Id]=@other", new { other = Guid.Parse(other) }));

            // While the desktop client has the map open (its long poll makes its presence), the user stays.
            var desktop = Desktop(email, password);
            desktop.GetStringAsync("/Action?action=documentopen&docid=" + id).Wait();
            var notify = new HttpRequestMessage(HttpMethod.Get, "/Action?action=documentnotify&docid=" + id);
            notify.Headers.Add("Revision", "0");
            desktop.SendAsync(notify).Wait();
            var refused = admin.GetAsync("/api/user/Delete?userid=" + userid).Result;
            Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
            Assert.Contains("Cannot delete user because of open files", refused.Content.ReadAsStringAsync().Result);
            Assert.Equal(5, rows());

            desktop.GetStringAsync("/Action?action=documentclose&docid=" + id).Wait();
            Assert.Equal("\"ok\"", admin.GetStringAsync("/api/user/Delete?userid=" + userid).Result);
            Assert.Equal(0, rows());
            var shared = admin.PostAsync("/api/folder/GetSharedWithMe?depth=1", null).Result;
            Assert.Equal(HttpStatusCode.OK, shared.StatusCode);
            Assert.DoesNotContain(id, shared.Content.ReadAsStringAsync().Result);
            Assert.DoesNotContain(userid, admin.PostAsync("/api/folder/GetUsersWithAccess?Id=" + folder, null).Result.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void ADocumentClosedByItsLastUserIsSavedAndClosedAfterTheDelay()
        {
            if (Site.Url == null) return;
            var admin = Admin();
            var id = Upload(admin);
            var desktop = Desktop();
            desktop.GetStringAsync("/Action?action=documentopen&docid=" + id).Wait();
            var notify = new HttpRequestMessage(HttpMethod.Get, "/Action?action=documentnotify&docid=" + id);
            notify.Headers.Add("Revision", "0");
            desktop.SendAsync(notify).Wait(); // the client's long poll makes its presence
            var put = new HttpRequestMessage(HttpMethod.Put, "/Action?action=documentpart&docid=" + id + "&partname=attachments%5Cnotes.txt") { Content = new StringContent("changed") };
            put.Headers.Add("Revision", "1");
            Assert.Equal(HttpStatusCode.OK, desktop.SendAsync(put).Result.StatusCode);
            desktop.GetStringAsync("/Action?action=documentclose&docid=" + id).Wait();
            // The close runs in the background once the user's presence and the document's time-out are past
            // (reading the file before would save the work copy and keep it open).
            using (var db = new SqlConnection(Site.Connection))
                Assert.True(Enumerable.Range(0, 60).Any(_ => { System.Threading.Thread.Sleep(2000);
                    return db.ExecuteScalar<int>("SELECT COUNT(*) FROM [OpenDocuments] WHERE [File_Id]=@id", new { id = Guid.Parse(id) }) == 0
                        && db.ExecuteScalar<int>("SELECT COUNT(*) FROM [Documents] WHERE [Id]=@id", new { id = Guid.Parse(id) }) == 0; }));
            Assert.Equal("changed", admin.GetStringAsync("/api/file/GetPart?Id=" + id + "&Part=attachments%5Cnotes.txt").Result);
        }
    }
}
