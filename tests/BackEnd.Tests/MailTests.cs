/*
 * End-to-end tests through the running site, skipped when Site.Url is null. They cover a
 * Cleverbridge paid-order notification that creates a customer, licence and payment and mails the
 * buyer, a CSV group import, a refused notification and a password reset by mail. Mails are read
 * back from the site's pickup folder by FromMail. Each test uses Guid-based emails, so a match on
 * the address finds only that test's mail.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using Dapper;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>Mail (the site's pickup folder, SITE_MAIL) and Cleverbridge purchases (stand-in at CLEVERBRIDGE_URL), through the running site.</summary>
    public class MailTests
    {
        static readonly string MailFolder = Environment.GetEnvironmentVariable("SITE_MAIL");
        static readonly string Billing = Environment.GetEnvironmentVariable("CLEVERBRIDGE_URL");

        /// <summary>The first group of pattern in a mail to this address (quoted-printable soft breaks joined).</summary>
        internal static string FromMail(string to, string pattern)
        {
            // Files are tried in enumeration order, and the first mail that matches both the
            // address and the pattern wins.
            foreach (var file in Directory.GetFiles(MailFolder, "*.eml"))
            {
                // Removing a trailing "=" with its line end rejoins lines that quoted-printable
                // broke, so long values such as links can be matched whole.
                var text = File.ReadAllText(file).Replace("=\r\n", "").Replace("=\n", "");
                var m = Regex.Match(text, pattern);
                // Escaping the address makes its dots literal. Multiline lets "^" match the start
                // of any line, so the To header is found wherever it sits.
                if (Regex.IsMatch(text, "^To: .*" + Regex.Escape(to), RegexOptions.Multiline) && m.Success) return m.Groups[1].Value;
            }
            return null;
        }

        /// <summary>
        /// An OK answer to this password grant shows that the email and password can log in.
        /// </summary>
        static HttpResponseMessage Grant(string email, string password) =>
            Site.Post(Site.Client(), "/oauth", "grant_type", "password", "username", email, "password", password, "app_id", "SWWebsite");

        static HttpResponseMessage Notify(string email, string subscription, string password)
        {
            var client = Site.Client();
            // The notification is sent with Basic credentials for user "tools". The accepted
            // password in these tests is "tools-local-test".
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.ASCII.GetBytes("tools:" + password)));
            // One paid item of quantity 3, with the given subscription id. The buyer's email is
            // used as the billing, delivery and licensee contact.
            var xml = "<PaidOrderNotification xmlns='http://www.cleverbridge.com/protocols/ordernotification/v1'><Purchase xmlns:cbt='http://www.cleverbridge.com/protocols/types/v1'>" +
                "<cbt:BillingContact><cbt:FirstnameRomanized>Ann</cbt:FirstnameRomanized><cbt:Email>" + email + "</cbt:Email><cbt:LanguageId>en</cbt:LanguageId></cbt:BillingContact>" +
                "<cbt:DeliveryContact><cbt:Email>" + email + "</cbt:Email></cbt:DeliveryContact><cbt:LicenseeContact><cbt:Email>" + email + "</cbt:Email></cbt:LicenseeContact>" +
                "<cbt:PaymentInfo><cbt:Currency>Euro</cbt:Currency><cbt:CurrencyId>EUR</cbt:CurrencyId><cbt:IsPurchaseOrder>false</cbt:IsPurchaseOrder><cbt:PaymentType>Visa</cbt:PaymentType><cbt:PaymentTypeId>CCA_VIS</cbt:PaymentTypeId></cbt:PaymentInfo>" +
                "<cbt:CreationTime>2024-03-01T10:00:00</cbt:CreationTime><cbt:PaymentArriveTime>2024-03-01T10:05:00</cbt:PaymentArriveTime><cbt:StatusId>PAY</cbt:StatusId>" +
                "<cbt:Items><cbt:Item><cbt:ClientId>1</cbt:ClientId><cbt:ProductId>1001</cbt:ProductId><cbt:ProductName>Shared Workspace</cbt:ProductName><cbt:Quantity>3</cbt:Quantity>" +
                "<cbt:YourProductId>SharedWorkspace</cbt:YourProductId><cbt:RecurringBilling cbt:SubscriptionId='" + subscription + "'><cbt:NextBillingDate>2099-03-01T10:00:00</cbt:NextBillingDate>" +
                "<cbt:ChangePaymentSubscriptionUrl>u</cbt:ChangePaymentSubscriptionUrl><cbt:CancellationUrl>c</cbt:CancellationUrl></cbt:RecurringBilling>" +
                "<cbt:CustomerPrice><cbt:TotalTotalPrice><cbt:GrossPrice>300.00</cbt:GrossPrice></cbt:TotalTotalPrice></cbt:CustomerPrice></cbt:Item></cbt:Items></Purchase></PaidOrderNotification>";
            return client.PostAsync("/CleverBridge/Notify", new StringContent(xml, Encoding.UTF8, "text/xml")).Result;
        }

        [Fact]
        public void APaidPurchaseMakesCustomerLicencePaymentAndMailsTheBuyerWhoActivatesTheUser()
        {
            if (Site.Url == null) return;
            string email = "buyer-" + Guid.NewGuid().ToString("N") + "@example.com", sub = "S" + Guid.NewGuid().ToString("N");
            // Billing answers paid (three seats) for this subscription only: the stand-in's own test call.
            new HttpClient().PostAsync(Billing + "stand-in/subscription?id=" + sub + "&productid=1001&quantity=3", new StringContent("")).Result.EnsureSuccessStatusCode();
            Assert.Equal(HttpStatusCode.OK, Notify(email, sub, "tools-local-test").StatusCode);
            using (var db = new SqlConnection(Site.Connection))
            {
                // The customer is looked up by the buyer's email, which the query expects as its
                // name.
                var customer = db.ExecuteScalar<Guid>("SELECT [Id] FROM [Customers] WHERE [Name]=@email", new { email });
                // The licence's Count of 3 matches the item quantity in the notification.
                var license = db.ExecuteScalar<Guid>("SELECT [Id] FROM [Licenses] WHERE [Customer_Id]=@customer AND [ApplicationId]=10 AND [Count]=3", new { customer });
                Assert.Equal(sub, db.ExecuteScalar<string>("SELECT [SubscriptionId] FROM [Payments] WHERE [License_Id]=@license", new { license }));
                // The welcome mail must carry the customer's Guid. The pattern takes 36 hex digits
                // and hyphens, the form Guid.ToString gives.
                Assert.Equal(customer.ToString(), FromMail(email, "customerid=([0-9a-f-]{36})"));

                // The welcome mail's activation makes the user, who then logs in.
                var activate = Site.Client().PostAsync("/api/license/ActivateCBAccount?name=Ann&purpose=business&password=Buyer-12345&returnurl=" +
                    Uri.EscapeDataString(Site.Url + "/") + "&customerid=" + customer + "&email=" + Uri.EscapeDataString(email), new StringContent("")).Result;
                Assert.Equal(HttpStatusCode.OK, activate.StatusCode);
                // The activated user belongs to the customer the purchase made.
                Assert.Equal(customer, db.ExecuteScalar<Guid>("SELECT [Customer_Id] FROM [Users] WHERE [Email]=@email", new { email }));
                Assert.Equal(HttpStatusCode.OK, Grant(email, "Buyer-12345").StatusCode);
            }
        }

        [Fact]
        public void ACsvImportMakesEachUserAndMailsThemTheLinkToSetTheirPassword()
        {
            if (Site.Url == null) return;
            string ann = "ann-" + Guid.NewGuid().ToString("N") + "@example.com", bob = "bob-" + Guid.NewGuid().ToString("N") + "@example.com";
            // A semicolon-separated file with a header row and two users.
            var csv = new StringContent("Name;Email\nAnn;" + ann + "\nBob;" + bob + "\n");
            var import = FileApiTests.Admin().PostAsync("/api/group/Import", new MultipartFormDataContent { { csv, "file", "users.csv" } }).Result;
            Assert.Equal(HttpStatusCode.OK, import.StatusCode);
            foreach (var email in new[] { ann, bob })
                Assert.NotNull(FromMail(email, "(" + Regex.Escape(Site.Url) + "/account/ResetPassword\\?guid=[0-9a-f-]{36})"));
        }

        [Fact]
        public void ANotificationWithWrongCredentialsIsRefused()
        {
            if (Site.Url == null) return;
            string email = "refused-" + Guid.NewGuid().ToString("N") + "@example.com";
            // A wrong password gives 401, and no customer row is made for the email.
            Assert.Equal(HttpStatusCode.Unauthorized, Notify(email, "S-refused", "not-the-password").StatusCode);
            using (var db = new SqlConnection(Site.Connection))
                Assert.Equal(0, db.ExecuteScalar<int>("SELECT COUNT(*) FROM [Customers] WHERE [Name]=@email", new { email }));
        }

        [Fact]
        public void APasswordResetMailLinkSetsTheNewPassword()
        {
            if (Site.Url == null) return;
            string email = "reset-" + Guid.NewGuid().ToString("N") + "@example.com";
            var tools = Site.Client();
            tools.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.ASCII.GetBytes("tools:tools-local-test")));
            // The tools API makes a customer whose first user is the email to reset, so that a
            // user exists to ask for a reset.
            Assert.Equal(HttpStatusCode.Created, Site.Post(tools, "/api/tools/UpsertCustomer", "CompanyName", "Reset Company", "User1Email", email, "User1Name", "Rita",
                "Language", "en", "Application", "SharedWorkspace", "Purpose", "business", "Count", "2").StatusCode);

            var client = Site.Client();
            // The form also posts the anti-forgery field __RequestVerificationToken, as ASP.NET
            // MVC forms require.
            Site.Post(client, "/Account/RetrievePassword", "__RequestVerificationToken", Site.FormToken(client, "/Account/RetrievePassword"), "UserName", email);
            string link = FromMail(email, "(" + Regex.Escape(Site.Url) + "/Account/ResetPassword\\?guid=[0-9a-f-]{36})");
            Assert.NotNull(link);
            // The reset Id is the link's last 36 characters, which is the guid in its query
            // string.
            var reset = Site.Post(client, "/Account/ResetPassword", "__RequestVerificationToken", Site.FormToken(client, link),
                "Id", link.Substring(link.Length - 36), "NewPassword", "Reset-12345", "ConfirmPassword", "Reset-12345");
            // A successful reset answers with a redirect. The new password then passes the grant.
            Assert.Equal(HttpStatusCode.Redirect, reset.StatusCode);
            Assert.Equal(HttpStatusCode.OK, Grant(email, "Reset-12345").StatusCode);
        }
    }
}
