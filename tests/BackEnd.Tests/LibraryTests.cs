/*
 * Tests three libraries with xUnit: license keys of PelviLin.LicenseLib, order notifications of
 * the Cleverbridge XML handler, and blob backup and restore of PelviLin.AzureUtils. The license
 * tests sign their own keys with a SHA-1 checksum over the key's fields and a secret string. The
 * Cleverbridge tests build one purchase document and change only its root element. The storage
 * test starts its own Azurite with two accounts. It changes blobs between three backups and
 * restores them to folders and to the live account, returning early when Azurite cannot be
 * started.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using CleverbridgeXMLHandler.Models.Purchase;
using CleverbridgeXMLHandler.XmlParser;
using Microsoft.WindowsAzure.Storage;
using PelviLin.AzureUtils;
using PelviLin.LicenseLib;
using Xunit;

namespace BackEnd.Tests
{
    public class LicenseLibTests
    {
        /// <summary>
        /// Lowercase hex of the SHA-1 of the UTF-8 text, 40 characters, the form MakeKey puts after
        /// checksum=.
        /// </summary>
        static string Sha1(string s) =>
            string.Concat(SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes(s)).Select(b => b.ToString("x2")));

        // The private key here belongs to the test only: it signs a key the test makes itself.
        static string MakeKey(string expires, string count, string privatekey, string checksum = null) =>
            "name=Tester&serial=S1&expirationDate=" + expires + "&licensecount=" + count + "&localinstallation=1&checksum=" +
            (checksum ?? Sha1("TesterS1" + expires + count + "1" + privatekey));

        [Fact]
        public void ReadsFieldsAndChecksTheChecksum()
        {
            // The same secret both signs and checks the key, so IsValid holds, and the count "5"
            // and localinstallation=1 come back as 5 and true.
            var license = new License(MakeKey("1-1-2099", "5", "test-secret"), "test-secret");
            Assert.True(license.IsValid());
            Assert.Equal("Tester", license.GetLicenseOwner());
            Assert.Equal(5, license.GetLicenseCount());
            Assert.True(license.GetLocalInstallation());
            Assert.Equal(new DateTime(2099, 1, 1), license.GetExpirationDate());

            // A key signed with one secret fails under another, and a checksum not computed from
            // the fields fails even under the right secret.
            Assert.False(new License(MakeKey("1-1-2099", "5", "test-secret"), "another-secret").IsValid());
            Assert.False(new License(MakeKey("1-1-2099", "5", "test-secret", new string('0', 40)), "test-secret").IsValid());
        }

        [Fact]
        public void RefusesExpiredAndEmptyKeys()
        {
            // These keys carry a matching checksum, so the past date and the zero count make them
            // fail; the empty text has no fields at all.
            Assert.False(new License(MakeKey("1-1-2001", "5", "k"), "k").IsValid());
            Assert.False(new License(MakeKey("1-1-2099", "0", "k"), "k").IsValid());
            Assert.False(new License("", "k").IsValid());
        }
    }

    public class CleverbridgeXmlTests
    {
        const string Ns = "http://www.cleverbridge.com/protocols/ordernotification/v1";
        const string Cbt = "http://www.cleverbridge.com/protocols/types/v1";

        /// <summary>
        /// One paid purchase of three seats with a subscription; kind becomes the root element's
        /// name in the Ns namespace, so the same purchase can stand for any notification kind.
        /// </summary>
        static XDocument Notification(string kind) => XDocument.Parse(
            "<" + kind + " xmlns='" + Ns + "'><Purchase xmlns:cbt='" + Cbt + "'>" +
            "<cbt:BillingContact><cbt:Firstname>Ann</cbt:Firstname><cbt:Email>ann@example.com</cbt:Email></cbt:BillingContact>" +
            "<cbt:DeliveryContact><cbt:Email>ann@example.com</cbt:Email></cbt:DeliveryContact>" +
            "<cbt:LicenseeContact><cbt:Lastname>Lee</cbt:Lastname></cbt:LicenseeContact>" +
            "<cbt:CreationTime>2024-03-01T10:00:00</cbt:CreationTime><cbt:StatusId>PAY</cbt:StatusId>" +
            "<cbt:Items><cbt:Item><cbt:ClientId>1</cbt:ClientId><cbt:ProductId>42</cbt:ProductId><cbt:ProductName>Seat</cbt:ProductName>" +
            "<cbt:Quantity>3</cbt:Quantity><cbt:RecurringBilling cbt:SubscriptionId='SUB9'><cbt:NextBillingDate>2025-03-01T10:00:00</cbt:NextBillingDate>" +
            "<cbt:ChangePaymentSubscriptionUrl>u</cbt:ChangePaymentSubscriptionUrl><cbt:CancellationUrl>c</cbt:CancellationUrl></cbt:RecurringBilling>" +
            "</cbt:Item></cbt:Items><cbt:RemoteAddress>198.51.100.7</cbt:RemoteAddress></Purchase></" + kind + ">");

        [Fact]
        public void ParsesAPaidOrderAndAnonymizesIt()
        {
            var doc = Notification("PaidOrderNotification");
            var purchase = XMLParser.ParsePaidOrderNotification(doc);
            Assert.Equal("ann@example.com", purchase.BillingContact.Email);
            Assert.Equal(StatusIdTypes.PAY, purchase.StatusId);
            var item = purchase.Items.Single();
            Assert.Equal(3, item.Quantity);
            Assert.Equal("SUB9", item.RecurringBilling.SubscriptionId);
            // A paid-order document is not taken as a refund: the refund parser gives null for it.
            Assert.Null(XMLParser.ParseRefundNotification(doc));

            // Anonymize changes doc in place: the email and the remote address vanish from its
            // text, and the last name becomes the lowercase hex SHA-256 of "Lee".
            PaymentAnonymizer.Anonymize(doc);
            var text = doc.ToString();
            Assert.DoesNotContain("ann@example.com", text);
            Assert.DoesNotContain("198.51.100.7", text);
            Assert.Contains("<cbt:Lastname>" + string.Concat(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("Lee")).Select(b => b.ToString("x2"))), text);
        }

        [Fact]
        public void IgnoredKindsAreRecognised()
        {
            // Both documents hold the same purchase and differ only in the root element's name.
            Assert.True(XMLParser.IsIgnoredType(Notification("OnlinePaymentDeclined")));
            Assert.False(XMLParser.IsIgnoredType(Notification("PaidOrderNotification")));
        }
    }

    // 001 between two accounts of an Azurite of its own, as in the README's example.
    public class AzureUtilsTests
    {
        /// <summary>
        /// Path-style endpoint on port 10011 with one path segment per account; name and key must
        /// match a pair given to Azurite in AZURITE_ACCOUNTS.
        /// </summary>
        static CloudStorageAccount Account(string name, string key) =>
            CloudStorageAccount.Parse($"DefaultEndpointsProtocol=http;AccountName={name};AccountKey={key};BlobEndpoint=http://127.0.0.1:10011/{name};");

        /// <summary>
        /// Null for a missing file, so Assert.Null can check that a blob was not restored.
        /// </summary>
        static string Read(string file) => System.IO.File.Exists(file) ? System.IO.File.ReadAllText(file) : null;

        // A block upload (Put Block List) leaves the blob without a stored MD5.
        static void UploadBlocks(Microsoft.WindowsAzure.Storage.Blob.CloudBlockBlob blob, string text)
        {
            // Staged and then committed under the same block id, so the blob holds just this text.
            blob.PutBlock("MDAwMQ==", new MemoryStream(Encoding.UTF8.GetBytes(text)), null);
            blob.PutBlockList(new[] { "MDAwMQ==" });
        }

        [Fact]
        public void RestorePointsGiveEachVersionAndDeletedBlobsBeforeTheirDeletion()
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            // Azurite keeps its data under the temporary folder, which the finally block deletes
            // together with the restored files.
            var start = new ProcessStartInfo("azurite-blob", $"--blobHost 127.0.0.1 --blobPort 10011 --location {folder}/azurite --skipApiVersionCheck --disableTelemetry") { UseShellExecute = false, RedirectStandardOutput = true };
            start.EnvironmentVariables["AZURITE_ACCOUNTS"] = "live:bGl2ZWtleQ==;backup:YmFja3Vwa2V5";
            Process azurite;
            // If azurite-blob cannot be started, the test returns at once and so passes without
            // checking anything.
            try { azurite = Process.Start(start); }
            catch (System.ComponentModel.Win32Exception) { return; } // no Azurite here
            try
            {
                // Waits for Azurite to accept connections: up to 100 tries 200 ms apart, about 20
                // seconds; after that the test goes on, and the first storage call fails if
                // Azurite is still not listening.
                for (int i = 0; i < 100; i++)
                    try { new TcpClient("127.0.0.1", 10011).Close(); break; } catch (SocketException) { System.Threading.Thread.Sleep(200); }
                CloudStorageAccount live = Account("live", "bGl2ZWtleQ=="), backup = Account("backup", "YmFja3Vwa2V5");
                var docs = live.CreateCloudBlobClient().GetContainerReference("docs");
                docs.CreateIfNotExists();
                docs.GetBlockBlobReference("a.txt").UploadText("first");
                docs.GetBlockBlobReference("b.txt").UploadText("kept until deleted");
                UploadBlocks(docs.GetBlockBlobReference("c.txt"), "one");
                // First backup: a.txt "first", b.txt present, c.txt "one".
                new AzureStorageBackup().Backup(live, backup, TimeSpan.FromDays(30));
                // The pauses put between 1.5 s after the first backup and 1.5 s before the
                // changes, so the last restore point before it gives the first backup's state, as
                // the asserts on before check.
                System.Threading.Thread.Sleep(1500);
                var between = DateTime.UtcNow;
                System.Threading.Thread.Sleep(1500);
                // The three blobs change in three ways: a.txt overwritten, b.txt deleted, c.txt
                // rewritten by blocks.
                docs.GetBlockBlobReference("a.txt").UploadText("second");
                docs.GetBlockBlobReference("b.txt").Delete();
                UploadBlocks(docs.GetBlockBlobReference("c.txt"), "two");
                new AzureStorageBackup().Backup(live, backup, TimeSpan.FromDays(30));

                var restore = new AzureStorageRestore(backup);
                var points = restore.GetRestorePoints(TimeSpan.FromSeconds(1));
                restore.RestoreToFolder(folder + "/before", points.Last(p => p < between));
                // The latest point belongs to the second backup, taken after b.txt's deletion, so
                // b.txt is absent there.
                restore.RestoreToFolder(folder + "/deleted", points.Last());
                // b.txt comes back as it was; a.txt.old is a newer blob whose name starts with a.txt.
                docs.GetBlockBlobReference("b.txt").UploadText("kept until deleted");
                docs.GetBlockBlobReference("a.txt.old").UploadText("old");
                new AzureStorageBackup().Backup(live, backup, TimeSpan.FromDays(30));
                // Restore points are read again because the third backup added one.
                restore.RestoreToFolder(folder + "/after", restore.GetRestorePoints(TimeSpan.FromSeconds(1)).Last());
                Assert.Equal("first", Read(folder + "/before/docs/a.txt"));
                Assert.Equal("kept until deleted", Read(folder + "/before/docs/b.txt"));
                Assert.Equal("one", Read(folder + "/before/docs/c.txt"));
                Assert.Equal("second", Read(folder + "/deleted/docs/a.txt"));
                // Read gives null here, so b.txt was not written to the deleted folder.
                Assert.Null(Read(folder + "/deleted/docs/b.txt"));
                Assert.Equal("two", Read(folder + "/deleted/docs/c.txt"));
                Assert.Equal("second", Read(folder + "/after/docs/a.txt"));
                Assert.Equal("old", Read(folder + "/after/docs/a.txt.old"));
                Assert.Equal("kept until deleted", Read(folder + "/after/docs/b.txt"));

                // Back into the live account, whose blobs were uploaded there, not copied: a.txt from its snapshot.
                restore.RestoreToStorage(live, points.Last(p => p < between));
                // The live a.txt had been overwritten with "second"; the restore to the first
                // point brings back "first".
                Assert.Equal("first", docs.GetBlockBlobReference("a.txt").DownloadText());
            }
            finally
            {
                // Stops the Azurite started above before the folder holding its data is deleted.
                azurite.Kill();
                Directory.Delete(folder, true);
            }
        }
    }
}
