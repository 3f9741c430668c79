/*
 * Serves a set of maintenance endpoints, with an IP gate in front of every request to this
 * controller. Index and Action report the application's maintenance message, as a view or as a 503
 * answer. SelfTest and StopServer add a second gate, SecurityCheck. U probes Azure Storage for
 * each part of a fixed list of files, and FixLastLogin fills empty LastLogin values in the license
 * database. mvosales groups subscription payments into customers and builds per-year and per-month
 * tables for its view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web;
using System.Web.Mvc;
using System.Web.UI;
using Dapper;
using DapperExtensions;
using LicenseBase.Db;
using LicenseBase.Db.Model;
using Newtonsoft.Json;
using OnlineBase;
using SharedWorkspace.Models;
using StorageBase.Db;
using StorageBase.Db.Action;
using StorageBase.Db.Model;

namespace SharedWorkspace.Controllers
{
    /// <summary>
    /// Authorize requires an authenticated user for every action here, except those marked
    /// AllowAnonymous, which lifts only this requirement.
    /// </summary>
    [Authorize]
    public class MaintenanceController : Controller
    {
        protected override void OnAuthorization(AuthorizationContext filterContext)
        {
            if (filterContext.HttpContext.Request.UserHostAddress == "::1")
            {
            }
            else if (filterContext.HttpContext.Request.UserHostAddress == "203.0.113.10")
            {
            }
            else
            {
            filterContext.Result = new HttpUnauthorizedResult();
                return;
            }
        }

        public ActionResult Index(string url)
        {
            MaintenanceModel model = new MaintenanceModel();
            // The message is read from a static on the application class, so every request sees
            // the same current text.
            model.Message = SharedWorspaceApplication.MaintenanceMessage;

            return View(model);
        }

        public ActionResult aa()
        {
            // Echoes the caller's address exactly as UserHostAddress reports it, which is the
            // string every IP comparison in this class uses.
            return Content(Request.UserHostAddress);
        }

        [AllowAnonymous]
        public string SelfTest()
        {
            // Besides the controller's own IP gate, this action must also pass SecurityCheck; a
            // failure returns the plain string "Unauthorized" rather than a 401.
            if (!SecurityCheck(Request))
                return "Unauthorized";

            SelfTester tester = new SelfTester();

            // PerformTest's returned string is sent back as the whole response body.
            return tester.PerformTest();
        }

        public ActionResult Action(string action = "")
        {
            // The parameter is overwritten with the raw query-string value, so only "?action=..."
            // picks the branch. A missing key gives null and falls through to the 503 answer.
            action = Request.QueryString["action"];

            if (action == "version")
            {
                // The product line ends in a bare carriage return, and the maintenance message
                // follows on the next line.
                string retVal = "PelviLin SWW 2.0\r";
                retVal += "MESSAGE: " + SharedWorspaceApplication.MaintenanceMessage;

                return Content(retVal);
            }

            // Any other value answers 503 with no body. The maintenance message goes into both a
            // custom Maintenance header and the status description.
            Response.AddHeader("Maintenance", SharedWorspaceApplication.MaintenanceMessage);
            Response.StatusCode = 503;
            Response.StatusDescription = SharedWorspaceApplication.MaintenanceMessage;
            return new EmptyResult();
        }

        /// <summary>
        /// Builds the same 503 answer as the fallback in Action. Because it is protected, MVC does
        /// not expose it as a routable action.
        /// </summary>
        protected ActionResult Maintenance()
        {
            Response.AddHeader("Maintenance", SharedWorspaceApplication.MaintenanceMessage);
            Response.StatusCode = 503;
            Response.StatusDescription = SharedWorspaceApplication.MaintenanceMessage;
            return new EmptyResult();
        }

        [AllowAnonymous]
        public ActionResult StopServer()
        {
            // Fails with a 401 unless SecurityCheck accepts the caller's address.
            if (!SecurityCheck(Request))
                return new HttpUnauthorizedResult();

            try
            {
                // Unloading the AppDomain makes ASP.NET start the application again on the next
                // request. So "OK" means the unload was requested, not that a restart has
                // finished.
                HttpRuntime.UnloadAppDomain();
            }
            catch (Exception EX)
            {
                // A failed unload is reported as the exception message, with a normal 200 status.
                return Content(EX.Message);
            }

            return Content("OK");
        }

        /// <summary>
        /// Accepts both loopback forms first. Otherwise it accepts only the address named by the
        /// AllowedToolsIp setting, and a missing setting means no remote caller passes.
        /// </summary>
        public static bool SecurityCheck(HttpRequestBase Request)
        {
            if (Request.UserHostAddress == "::1" || Request.UserHostAddress == "127.0.0.1")
                return true;

            string AllowedToolsIp = Settings.GetSetting("AllowedToolsIp");

            if (AllowedToolsIp != null)
            {
                // The setting may hold a host name or a literal address, since
                // Dns.GetHostAddresses returns a literal address unchanged. Only the first
                // resolved address is compared, as text against UserHostAddress.
                var HostAddress = Dns.GetHostAddresses(AllowedToolsIp).FirstOrDefault();
                string IP = HostAddress.ToString();

                if (Request.UserHostAddress == IP)
                    return true;
            }

            return false;
        }

        [AllowAnonymous]
        public ActionResult LastStartTime()
        {
            DateTime Start = SharedWorspaceApplication.GetLastApplicationStartTime();

            // Formats the time as 24-hour hours:minutes:seconds, followed by day-month-year with
            // dashes.
            return Content(Start.ToString("HH:mm:ss dd-MM-yyyy"));
        }

        /// <summary>
        /// Returns true as soon as any element of ar2 occurs in ar1, and false when ar2 is empty.
        /// ar1 is copied to an array once so that each Contains call does not enumerate it again.
        /// </summary>
        bool ArrayContains(IEnumerable<string> ar1, IEnumerable<string> ar2)
        {
            string[] arr = ar1.ToArray();

            foreach (var item in ar2)
            {
                if (arr.Contains(item))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the files of fa1 whose Name matches a name in fa2, ignoring case through
        /// ToLower. An item is added once per match, so fa1 {"A.txt"} with fa2 {"a.TXT","A.txt"}
        /// yields "A.txt" twice.
        /// </summary>
        List<StorageBase.Db.Model.File> ArrayContains(IEnumerable<StorageBase.Db.Model.File> fa1, IEnumerable<StorageBase.Db.Model.File> fa2)
        {
            List<StorageBase.Db.Model.File> gunl = new List<StorageBase.Db.Model.File>();

            foreach (var item in fa1)
            {
                foreach (var it2 in fa2)
                {
                    if (item.Name.ToLower() == it2.Name.ToLower())
                    {
                        gunl.Add(item);
                    }
                }
            }

            return gunl;
        }

        public ActionResult U1()
        {
            string hb = "";
            string FileId = "69f41d5c-ede8-4fed-a60c-63f614d134e4";

            // Loads the File row and its parts for one fixed Id, then answers with the empty
            // string hb.
            var zcv = DapperExtensions.DapperExtensions.Get<StorageBase.Db.Model.File>(StorageContext.Current.Connection, Guid.Parse(FileId));
            var parts = StorageContext.Current.GetPartsForFile(Guid.Parse(FileId)).ToArray();

            return Content(hb);
        }

        public ActionResult U()
        {
            // Fixed pairs of file Id and storage Id. The loop below reads only FileId; StorageId
            // is not consulted.
            List<MVItem1> dx = new List<MVItem1>()
            {
new MVItem1 {FileId="e494d57b-26c5-4a43-97cc-e98d01ede82b",StorageId="4745176E-732E-44E6-B841-D9BC86045046"},
new MVItem1 {FileId="9bcafe8d-971e-41bf-b69d-66e194eaf9ce",StorageId="4745176E-732E-44E6-B841-D9BC86045046"},
new MVItem1 {FileId="1c89e4d3-4625-46fc-b5df-81eac1cf5fa9",StorageId="4745176E-732E-44E6-B841-D9BC86045046"},
new MVItem1 {FileId="3883ac0c-0e9f-4b83-9855-962cf852e09d",StorageId="4745176E-732E-44E6-B841-D9BC86045046"},
new MVItem1 {FileId="ef89740c-2470-4bda-82ec-df3603fa5cb6",StorageId="4745176E-732E-44E6-B841-D9BC86045046"},
new MVItem1 {FileId="dc949699-6236-4789-92f3-3a6d74f0217b",StorageId="4745176E-732E-44E6-B841-D9BC86045046"},
new MVItem1 {FileId="36b9c27a-3bdc-4eb5-ae6a-ee74292a05d0",StorageId="4745176E-732E-44E6-B841-D9BC86045046"},
new MVItem1 {FileId="3a8ac8b7-b175-49d3-9019-da05bdbf56cc",StorageId="4745176E-732E-44E6-B841-D9BC86045046"},
new MVItem1 {FileId="a7fa28a8-a4e5-41f4-ae34-f5b573ab3275",StorageId="4745176E-732E-44E6-B841-D9BC86045046"},
new MVItem1 {FileId="4a5461de-e125-4ae7-b8cd-c6fb1d9fc6bd",StorageId="4745176E-732E-44E6-B841-D9BC86045046"},
new MVItem1 {FileId="78905749-6a67-4289-b2c7-e7d7522c56ba",StorageId="4745176E-732E-44E6-B841-D9BC86045046"},
new MVItem1 {FileId="85b60e3f-7a22-4b32-a46b-dad9272ba2e5",StorageId="4745176E-732E-44E6-B841-D9BC86045046"},
            };


            string hb = "";

            // Non-work storages are keyed by Id so that each file's storage can be looked up
            // without a query per file.
            Dictionary<Guid, StorageBase.Db.Model.Storage> stoDic = new Dictionary<Guid, StorageBase.Db.Model.Storage>();

            foreach (StorageBase.Db.Model.Storage sto in StorageContext.Current.Connection.GetList<StorageBase.Db.Model.Storage>().ToList())
            {
                if (!sto.WorkStorage)
                {
                    stoDic.Add(sto.Id, sto);
                }
            }


            // i is a start offset: entries whose position is below i are counted and skipped.
            // Checking tal > max before counting lets positions 0 to 5000 run, at most 5001 files.
            int i = 0;
            int max = 5000;
            int tal = 0;

            foreach (var a in dx)
            {
                if (i > tal)
                {
                    tal++;
                    continue;
                }

                if (tal > max)
                    break;

                tal++;

                // Looks up the File row by primary key. A null result means no row, which is
                // reported as "NOT FOUND" without checking parts.
                var xfile = DapperExtensions.DapperExtensions.Get<StorageBase.Db.Model.File>(StorageContext.Current.Connection, Guid.Parse(a.FileId));

                if (xfile == null)
                {
                    hb += a.FileId.ToLower() + " NOT FOUND\n";
                    continue;
                }

                var parts = StorageContext.Current.GetPartsForFile(Guid.Parse(a.FileId)).ToArray();

                // The indexer expects the file's storage to be a non-work storage. A file on a
                // work storage or an unknown storage makes it throw and ends the request.
                var sto = stoDic[xfile.Storage_Id];

                string Messages = "";

                foreach (var i2 in parts)
                {
                    
                    var uu = new PartAction(i2);

                    try
                    {
                        // Opening a read stream and closing it at once is the existence probe.
                        // Only Azure StorageException is caught; any other exception ends the
                        // request.
                        uu.GetReadStream().Close();
                    }

                    catch(Microsoft.WindowsAzure.Storage.StorageException ex)
                    {
                        // The listed part name is the lowercase part Id joined directly to "rev-"
                        // and the revision, so part Id x at revision 3 appears as "xrev-3".
                        Messages +="\n- Part not found: "+ i2.Name +" revision: " + i2.Revision + " partname: " + i2.Id.ToString().ToLower() + "rev-" + i2.Revision;
                        continue;
                    }
                    
                }

                hb += a.FileId.ToLower();

                // Each file yields one line. The line reads " OK" if every part opened; otherwise
                // it gives the owner's user Id followed by one "- Part not found" line per missing
                // part.
                if (Messages == "")
                {
                    hb += " OK";
                }
                else
                {
                    hb += " userId: " + xfile.User_Id.ToString().ToLower();
                    hb += Messages;
                }

                hb += "\n";
            }

            return Content(hb);
        }

        /// <summary>
        /// Adds an empty PaymentYear for the year only when it is absent, so repeated calls for the
        /// same year leave earlier counts intact.
        /// </summary>
        void EnsureYear(int year, Dictionary<int, PaymentYear> YearDic)
        {
            if (!YearDic.ContainsKey(year))
            {
                YearDic.Add(year, new PaymentYear());
            }
        }

        public ActionResult FixLastLogin()
        {
            string Result = "";
            // Selects active users with no LastLogin who have at least one row in ExternalLogins.
            var userList = LicenseContext.Current.Connection.Query<LicenseBase.Db.Model.DbUser>("SELECT * from Users WHERE LastLogin IS NULL AND Active = 1 AND EXISTS (SELECT 1 FROM ExternalLogins WHERE ExternalLogins.UserId = Users.Id)").ToList();

            int i = 0;
            int update = 0;
            int errors = 0;

            string sql = "UPDATE [Users] SET LastLogin=@lastLogin WHERE Id=@userId";

            foreach (var user in userList)
            {
                i++;

                // Starts from the account's CreateDate, so a user whose files cannot be read still
                // gets a LastLogin value.
                DateTime lg = user.CreateDate;

                try
                {
                    // Uses the newest ModifyDate among the user's stored files as the last sign of
                    // activity. If the lookup or Max throws, the exception is swallowed and lg
                    // keeps CreateDate.
                    lg = StorageContext.Current.GetFilesByUser(user.Id).Max(f => f.ModifyDate);
                }

                catch (Exception ex)
                {

                }

                // Since the query only returns users with a null LastLogin, this branch is skipped
                // normally. Had a value been set, it would be replaced only by a later lg.
                if (user.LastLogin.HasValue)
                {
                    if (user.LastLogin < lg)
                    {
                        // continue with update
                    }
                    else
                    {
                        continue;
                    }
                }

                Result += "Update " + user.Id + "\n";
                update++;

                // Each user is written with its own UPDATE, so the users handled before a failing
                // statement keep their new values.
                LicenseContext.Current.Connection.Execute(sql, new { lastLogin = lg, userId = user.Id });
            }

            Result += "Users:   " + userList.Count() + "\n";
            Result += "Updates: " + update + "\n";
            Result += "Errors:  " + errors + "\n";

            return Content(Result);
        }

        public ActionResult mvosales()
        {
            // Loads every payment, oldest first. This order matters later, because Find returns
            // the earliest payment of a given year.
            var paymentList = LicenseContext.Current.Connection.GetList<LicenseBase.Db.Model.Payment>().OrderBy(a => a.Date).ToList();
            int tal = 0;

            Dictionary<string, PaymentWrapper> paymentListDic = new Dictionary<string, PaymentWrapper>();

            foreach (var payment in paymentList)
            {
                // Only payments with a SubscriptionId and one of three product Ids count. They are
                // grouped by SubscriptionId, with each subscription treated as one customer.
                if (!string.IsNullOrEmpty(payment.SubscriptionId))
                    if (payment.ProductId == "161730" || payment.ProductId == "163422" || payment.ProductId == "163424")
                    {
                        if (!paymentListDic.ContainsKey(payment.SubscriptionId))
                            paymentListDic.Add(payment.SubscriptionId, new PaymentWrapper());

                        paymentListDic[payment.SubscriptionId].PaymentList.Add(payment);
                        tal++;
                    }
            }

            List<KeyValuePair<string, string>> outputList = new List<KeyValuePair<string, string>>();
            outputList.Add(new KeyValuePair<string, string>("CleverBridge Events", tal.ToString()));
            outputList.Add(new KeyValuePair<string, string>("Unique Customers", paymentListDic.Count.ToString()));

            foreach (var customer in paymentListDic)
            {
                foreach (var payment in customer.Value.PaymentList)
                {
                    // A zero or negative Amount marks the whole customer as a refund customer.
                    if (float.Parse(payment.Amount) <= 0)
                        customer.Value.RefundCustomer = true;

                    if (customer.Value.CreateDate > payment.Date)
                        customer.Value.CreateDate = payment.Date;

                    // Comparing with a null NextPaymentDate yields false, so such a payment leaves
                    // ExpireDate unchanged. A later .Value on it would throw.
                    if (customer.Value.ExpireDate < payment.NextPaymentDate)
                        customer.Value.ExpireDate = payment.NextPaymentDate.Value;

                    if (!customer.Value.RefundCustomer)
                    {
                        // StillActive is set while the refund flag is still false, so it can stay
                        // set when a later payment marks a refund. The yearly tables count
                        // StillActive only for customers without a refund.
                        if ((payment.NextPaymentDate) > DateTime.UtcNow)
                            customer.Value.StillActive = true;
                    }
                }

                if (customer.Value.RefundCustomer)
                {
                    int cl = customer.Value.PaymentList.Count();
                }

                // Users are resolved from the license of the customer's first, earliest payment
                // only.
                customer.Value.Users = LicenseContext.Current.GetDBUsersByLicenseId(customer.Value.PaymentList[0].License_Id.Value);

                {
                    var hh = customer.Value.PaymentList[0].Xml.IndexOf("<cbt:Email>");

                    if (hh > -1)
                    {
                        // Takes the text between the email tags of the first payment's XML, where
                        // 11 is the length of "<cbt:Email>". For an opening tag at 100 and a
                        // closing tag at 120, it takes 9 characters starting at 111.
                        customer.Value.CustomerEmail = customer.Value.PaymentList[0].Xml.Substring(hh + 11, customer.Value.PaymentList[0].Xml.IndexOf("</cbt:Email>") - hh - 11);
                    }
                }
            }

            outputList.Add(new KeyValuePair<string, string>("Refund Customers", paymentListDic.Where(p => p.Value.RefundCustomer).ToList().Count.ToString()));

            Dictionary<int, PaymentYear> YearDic = new Dictionary<int, PaymentYear>();

            foreach (var customer in paymentListDic)
            {
                foreach (var payment in customer.Value.PaymentList)
                {
                    // Every year that is later used as a YearDic key is created first, so the
                    // increments below never hit a missing key.
                    EnsureYear(payment.Date.Year, YearDic);
                    EnsureYear(payment.NextPaymentDate.Value.Year, YearDic);
                }

                if (!YearDic.ContainsKey(customer.Value.CreateDate.Year))
                    YearDic.Add(customer.Value.CreateDate.Year, new PaymentYear());

                if (!YearDic.ContainsKey(customer.Value.ExpireDate.Year))
                    YearDic.Add(customer.Value.ExpireDate.Year, new PaymentYear());

                if (customer.Value.RefundCustomer)
                {
                    // Customers are counted as refund or normal in the year of their first
                    // payment, while expiries are counted in the year of ExpireDate.
                    YearDic[customer.Value.CreateDate.Year].RefundCustomers++;
                }
                else
                {
                    YearDic[customer.Value.CreateDate.Year].NormalCustomers++;

                    if (customer.Value.StillActive)
                        YearDic[customer.Value.CreateDate.Year].StillActiveCustomers++;

                    YearDic[customer.Value.ExpireDate.Year].ExpireCustomers++;

                    foreach (var payment in customer.Value.PaymentList)
                    {
                        // Each payment whose next due date has passed counts as a renewal that
                        // should have happened in that due year. It counts as renewed if another,
                        // earlier-found payment is dated in the same year: a payment in year Y due
                        // in Y+1 is renewed when some payment falls in Y+1.
                        if (payment.NextPaymentDate.Value <= DateTime.Now)
                        {
                            YearDic[payment.NextPaymentDate.Value.Year].ShouldRenew++;
                            LicenseBase.Db.Model.Payment renewPayment = customer.Value.PaymentList.Find(e=>e.Date.Year == payment.NextPaymentDate.Value.Year);

                            if (renewPayment != payment && renewPayment!=null)
                            {
                                YearDic[payment.NextPaymentDate.Value.Year].HasRenewed++;
                            }
                        }
                    }

                    if (customer.Value.Users.Count == 0)
                    {
                        // A customer whose license has no users is counted as never activated, in
                        // its creation year.
                        YearDic[customer.Value.CreateDate.Year].NeverActivated++;
                    }
                }

                YearDic[customer.Value.CreateDate.Year].TotalCustomers++;
            }

            PaymentYear theyear = new PaymentYear();
            foreach (var item in YearDic)
            {
                theyear.ExpireCustomers += item.Value.ExpireCustomers;
                theyear.TotalCustomers += item.Value.TotalCustomers;
                theyear.RefundCustomers += item.Value.RefundCustomers;
                theyear.NormalCustomers += item.Value.NormalCustomers;
                theyear.StillActiveCustomers += item.Value.StillActiveCustomers;
                theyear.ShouldRenew += item.Value.ShouldRenew;
                theyear.HasRenewed += item.Value.HasRenewed;
                theyear.NeverActivated += item.Value.NeverActivated;
            }

            // The totals row is stored under key 10000 so that it sorts after every real year. The
            // dictionary is then rebuilt in key order for the view.
            YearDic.Add(10000, theyear);

            YearDic = YearDic.OrderBy(e => e.Key).ToDictionary(keyItem => keyItem.Key, valueItem => valueItem.Value);

            ViewBag.YearDic = YearDic;

            Dictionary<int, Dictionary<int, int>> ActivityDic = new Dictionary<int, Dictionary<int, int>>();
            string debugtext = "";

            foreach (var customer in paymentListDic)
            {
                if (!customer.Value.RefundCustomer)
                {
                    // Customers created in the current year are left out. Each creation year gets
                    // month buckets from -1 to totm; for creation two years back and the current
                    // month 5, totm is (2-1)*12+5 = 17, giving keys -1 to 17.
                    if (customer.Value.CreateDate.Year != DateTime.Now.Year)
                    {
                        int cr = customer.Value.CreateDate.Year;

                        if (!ActivityDic.ContainsKey(cr))
                        {
                            ActivityDic.Add(cr, new Dictionary<int, int>());
                            int totm = (DateTime.Now.Year - cr - 1) * 12 + DateTime.Now.Month;
                            for (int f = -1; f <= totm; f++)
                            {
                                ActivityDic[cr].Add(f, 0);
                            }
                        }

                        int max = -3;


                        var dl = customer.Value.Users.Where(u => u.LastLogin.HasValue).ToList();

                        if (dl != null && dl.Count > 0)
                        {
                            customer.Value.LastLogin = dl.Max(u => u.LastLogin.Value);
                            // The bucket is the number of whole 30-day spans from creation to the
                            // newest user login, plus one; a login 95 days after creation falls
                            // into bucket 4.
                            max = 1 + (((customer.Value.LastLogin.Value) - customer.Value.CreateDate).Days / 30);
                        }
                        else if (customer.Value.Users.Count == 0)
                        {
                            // With no users on the license, the bucket is -1, unless a user found
                            // by the customer's email has a login, which then decides the bucket.
                            max = -1;

                            var lu = LicenseContext.Current.GetUserByEmail(customer.Value.CustomerEmail);

                            if (lu!=null && lu.LastLogin.HasValue)
                            {
                                max = 1 + (((lu.LastLogin.Value) - customer.Value.CreateDate).Days / 30);
                            }
                        }
                        else
                        {
                            // The license has users but none has logged in, so the customer goes
                            // into bucket 0.
                            max = 0;

                            List<StorageBase.Db.Model.File> fileList = new List<StorageBase.Db.Model.File>();

                            foreach (var user in customer.Value.Users)
                            {
                                var userfiles = StorageContext.Current.GetFilesByUser(user.Id).ToList();
                                fileList.AddRange(userfiles);

                                if (userfiles.Count > 0)
                                {
                                    debugtext += user.Id + " " + user.CreateDate.ToShortDateString() + "\n";
                                }
                            }

                        }

                        // Late logins are clamped into the last bucket, totm, which is the
                        // dictionary's count minus two, because bucket -1 is the extra entry.
                        if (max > (ActivityDic[cr].Count - 2))
                        {
                            max = ActivityDic[cr].Count - 2;
                        }

                        ActivityDic[cr][max]++;
                    }
                }
            }

            ViewBag.ActivityDic = ActivityDic;
            ViewBag.OutputList = outputList;

            // The view receives the grouped customers as its model; the yearly table, the activity
            // buckets and the summary rows go through ViewBag.
            return View(paymentListDic);
        }
    }
}
