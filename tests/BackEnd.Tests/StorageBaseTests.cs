using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using Dapper;
using DapperExtensions.Mapper;
using LicenseBase.Db;
using LicenseBase.Db.Action;
using LicenseBase.Db.Model;
using LicenseBase.Security;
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

        static DbUser NewUser(Guid customer) =>
            UserAction.Get(UserAction.CreateUser("u" + Guid.NewGuid().ToString("N") + "@example.com", "Secret-1", "User", true, customer, false, false, "en").UserId);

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
        public void DeletingASharedFolderTakesItsSharesWithIt()
        {
            if (!Setup()) return;
            var customer = NewCustomer();
            var owner = NewUser(customer);
            var other = NewUser(customer);
            using (new UserLogin.Scope(owner))
            {
                var folder = FolderAction.CreateNewFolder("Shared", null);
                Share(new FolderSharingAction(folder.Id).SetSharing, other);
                Assert.Single(StorageContext.Current.GetSharedWithUserOnly(other.Id));
                new FolderAction(folder.Id).Delete();
                Assert.Empty(StorageContext.Current.GetSharedWithUserOnly(other.Id));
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
}
