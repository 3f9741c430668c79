using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Claims;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Routing;
using Dapper;
using LicenseBase.Db;
using LicenseBase.Db.Action;
using LicenseBase.Db.Model;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.Owin.Security;
using OnlineBase;
using OnlineBase.Converter;
using Pelvilin.AltaLin.Model;
using StorageBase.Db;
using StorageBase.Db.Action;
using StorageBase.Db.Cache;
using WorkServer.Db;
using WorkServer.Db.Action;
using WorkServer.Db.Cache;
using Xunit;
using AppFunc = System.Func<System.Collections.Generic.IDictionary<string, object>, System.Threading.Tasks.Task>;

namespace BackEnd.Tests
{
    // 007 against the SQL Server stand-in (SQLSTANDIN_CONNECTION, a database the DBUpdater scripts made, which
    // also holds the work unit's tables); its work storage is a temp folder.
    public class WorkServerTests
    {
        static readonly string Sql = Environment.GetEnvironmentVariable("SQLSTANDIN_CONNECTION");
        static bool Setup()
        {
            // 011's set-up (converters, connections, file storage), then as the site starts: 007's
            // WebApiConfig (mapper, work server), its converters, the work storage and work unit.
            if (!StorageBaseTests.Setup())
                return false;
            WorkServer.WebApiConfig.Register(RouteTable.Routes);
            if (!JsonConverterFactory.Instance.ContainsConverterForType(typeof(WorkServer.Db.Model.Document)))
                WorkServer.JsonConverterSetup.RegisterConverters(JsonConverterFactory.Instance);
            using (var db = new SqlConnection(Sql))
            {
                db.Execute("UPDATE [Storages] SET [DataCenter]=@dc, [Con1]=@con WHERE [WorkStorage]=1",
                    new { dc = (int)EDatacenter.LocalHD, con = Path.Combine(Path.GetTempPath(), "workserver-tests") });
                db.Execute("UPDATE [WorkUnits] SET [WorkDBConnection]=@db", new { db = Sql });
            }
            StorageCache.Instance.Clear();
            WorkUnitCache.Instance.Clear();
            return true;
        }

        static DbUser NewUser() =>
            UserAction.Get(UserAction.CreateUser("w" + Guid.NewGuid().ToString("N") + "@example.com", "Secret-1", "Worker", true,
                CustomerAction.CreateCustomer("Customer " + Guid.NewGuid()).Id, false, false, "en").UserId);

        // The claims a login gives (quota 1 MB, the client application).
        static ClaimsIdentity Claims(DbUser user) => new ClaimsIdentity(new[]
        {
            new Claim(ClaimTypes.NameIdentifier, user.Id.ToString()), new Claim(ClaimTypes.Name, user.Name),
            new Claim(ClaimTypes.Email, user.Email), new Claim("Storage", "1"), new Claim("AppId", "test")
        }, "test");

        static LicenseBase.Security.LicenseBaseUser Login(DbUser user) => new LicenseBase.Security.LicenseBaseUser(new ClaimsPrincipal(Claims(user)));

        // A stored document with an xml part "map" (one element) and a binary part "image".
        static Guid StoreDocument(DbUser owner)
        {
            var file = FileAction.CreateNewFile("map.mvdx", null, false, owner);
            foreach (var (name, content) in new[] { ("map", "<map><topic OId=\"a\">A</topic></map>"), ("image", "PNG1") })
                using (var ta = new StorageTransactionScope())
                {
                    var id = new FileAction(file.Id).CreatePart(name, name == "image");
                    using (var write = new PartAction(id).GetWriteStream())
                        write.Write(Encoding.UTF8.GetBytes(content), 0, content.Length);
                    ta.Complete();
                }
            return file.Id;
        }

        static string ChangeXml(int revision) =>
            "<document><part name=\"map\" revision=\"" + revision + "\" operation=\"change\">" +
            "<element id=\"b\" operation=\"new\"><topic OId=\"b\">B</topic></element></part></document>";

        static string ReadPart(DocumentAction da, string name)
        {
            using (var read = new DocumentPartAction(da.GetPart(name), da.Document).GetReadStream())
                return new StreamReader(read).ReadToEnd();
        }

        [Fact]
        public void OpenedDocumentHasItsPartsAndAnXmlChangeIsReturnedByGetChanges()
        {
            if (!Setup()) return;
            var owner = NewUser();
            using (new UserLogin.Scope(owner))
            {
                var docid = StoreDocument(owner);
                var da = DocumentAction.OpenOrConnect(docid);
                Assert.Equal(new[] { "image", "map" }, da.GetDocumentParts().Select(p => p.Name).OrderBy(n => n));
                var revision = da.Document.Revision;

                da.PostXMLChanges(new MemoryStream(Encoding.UTF8.GetBytes(ChangeXml(1))));

                Assert.Equal(revision + 1, DocumentAction.Get(docid).Revision);
                var changes = DocumentPresenceAction.Open(docid, true).GetChanges(revision, Guid.Empty);
                Assert.Equal(revision + 1, changes.Revision);
                Assert.Contains("OId=\"b\"", changes.PartsXml.Single());

                // A cut-off change body is refused, not taken as an empty post.
                var cut = ChangeXml(2);
                Assert.ThrowsAny<System.Xml.XmlException>(() => da.PostXMLChanges(new MemoryStream(Encoding.UTF8.GetBytes(cut.Substring(0, cut.Length / 2)))));
            }
        }

        [Fact]
        public void PendingPartIsAppliedOnCommitAndDroppedOnRollback()
        {
            if (!Setup()) return;
            var owner = NewUser();
            using (new UserLogin.Scope(Login(owner)))
            {
                var docid = StoreDocument(owner);
                var da = DocumentAction.OpenOrConnect(docid);
                var part = da.GetPart("image");
                new DocumentPartAction(part, da.Document).PutPart(1, new MemoryStream(Encoding.UTF8.GetBytes("PNG2")), true);
                Assert.Equal("PNG1", ReadPart(da, "image"));

                da.PostXMLChanges(new MemoryStream(Encoding.UTF8.GetBytes(
                    "<document><part name=\"image\" revision=\"1\" operation=\"applypending\"/></document>")));
                Assert.Equal("PNG2", ReadPart(da, "image"));
                Assert.Null(WorkServerContext.Current.GetPendingPart(docid, part.Id));

                new DocumentPartAction(da.GetPart("image"), da.Document).PutPart(2, new MemoryStream(Encoding.UTF8.GetBytes("PNG3")), true);
                Assert.NotNull(WorkServerContext.Current.GetPendingPart(docid, part.Id));
                da.RollbackPendingChanges();
                Assert.Null(WorkServerContext.Current.GetPendingPart(docid, part.Id));
                Assert.Equal(2, da.GetPart("image").Revision);
                Assert.Equal("PNG2", ReadPart(da, "image"));
            }
        }

        [Fact]
        public void PresencesOnOneDocumentSeeEachOtherAndATimedOutOneIsRemoved()
        {
            if (!Setup()) return;
            var owner = NewUser();
            var guest = NewUser();
            using (new UserLogin.Scope(owner))
            {
                var docid = StoreDocument(owner);
                var presence = DocumentPresenceAction.Open(docid);
                presence.Connect("conn-owner", UserLogin.CurrentUser, "client-owner", "test");
                // The guest's presence is recorded as the hub records it, with a timeout already past.
                new DocumentPresenceActionEx(docid).ConnectEx("conn-guest", Login(guest), "client-guest", TimeSpan.FromSeconds(-1), "test");

                var users = presence.GetChanges(1, owner.Id).Users.Select(u => u.Id).ToList();
                Assert.Contains(owner.Id, users);
                Assert.Contains(guest.Id, users);

                Assert.True(presence.RemoveInactiveUsers());
                Assert.Equal(new[] { owner.Id }, presence.GetUserIdsConnected(false));
            }
        }

        [Fact]
        public void SignalRClientOnDocumentHubGetsNotifyForAnotherClientsChange()
        {
            if (!Setup()) return;
            var owner = NewUser();
            Guid docid;
            using (new UserLogin.Scope(owner))
            {
                docid = StoreDocument(owner);
                DocumentAction.OpenOrConnect(docid);
            }
            var app = new Microsoft.Owin.Builder.AppBuilder();
            new WorkServer.HubStartup().Configuration(app);
            var port = 18000 + new Random().Next(1000);
            using (var host = Host((AppFunc)app.Build(typeof(AppFunc)), port))
            {
                var token = new AuthTicketDataFormat().Protect(new AuthenticationTicket(Claims(owner), new AuthenticationProperties()));
                var connection = new HubConnection("http://127.0.0.1:" + port + "/", new Dictionary<string, string> { { "AuthToken", token } });
                var hub = connection.CreateHubProxy("DocumentHub");
                var notified = new TaskCompletionSource<int>();
                hub.On<Guid, int, Guid>("Notify", (doc, revision, user) => { if (doc == docid) notified.TrySetResult(revision); });
                connection.Start().Wait();
                Assert.Equal("OK", hub.Invoke<string>("Connect", docid, "desktop-1").Result);

                using (new UserLogin.Scope(owner))
                    DocumentAction.OpenOrConnect(docid).PostXMLChanges(new MemoryStream(Encoding.UTF8.GetBytes(ChangeXml(1))));

                Assert.True(notified.Task.Wait(10000));
                Assert.Equal(2, notified.Task.Result);
                Assert.Equal(2, hub.Invoke<WorkServer.JSON.JSONNotify>("GetChanges", docid, 1).Result.Revision);
                connection.Stop();
            }
        }

        // The OWIN pipeline served by HttpListener, as the site's host would serve it.
        static IDisposable Host(AppFunc app, int port)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var context = await listener.GetContextAsync();
                    _ = Task.Run(async () =>
                    {
                        var body = new MemoryStream();
                        var env = new Dictionary<string, object>
                        {
                            ["owin.RequestMethod"] = context.Request.HttpMethod, ["owin.RequestScheme"] = "http",
                            ["owin.RequestPathBase"] = "", ["owin.RequestPath"] = context.Request.Url.AbsolutePath,
                            ["owin.RequestQueryString"] = context.Request.Url.Query.TrimStart('?'),
                            ["owin.RequestHeaders"] = context.Request.Headers.AllKeys.ToDictionary(k => k, k => context.Request.Headers.GetValues(k), StringComparer.OrdinalIgnoreCase),
                            ["owin.RequestBody"] = context.Request.InputStream, ["owin.CallCancelled"] = CancellationToken.None,
                            ["owin.ResponseHeaders"] = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase), ["owin.ResponseBody"] = body,
                        };
                        try { await app(env); }
                        catch (Exception) { env["owin.ResponseStatusCode"] = 500; }
                        context.Response.StatusCode = env.TryGetValue("owin.ResponseStatusCode", out var status) ? (int)status : 200;
                        foreach (var header in (IDictionary<string, string[]>)env["owin.ResponseHeaders"])
                            context.Response.Headers[header.Key] = string.Join(",", header.Value);
                        context.Response.Close(body.ToArray(), false);
                    });
                }
            });
            return listener;
        }
    }
}
