/*
 * Serves the customer account pages of the workspace: the license and subscription summary, a
 * two-step seat-count change, payment history, company details and license-key entry for local
 * installations. Each action builds a CustomerAction from the signed-in user's Customer_Id, looks
 * up the customer's ALTALIX license or demo license, and fills ViewBag flags that the views read.
 * Seat changes go from Index to Confirm, which shows the price of the change, and then to
 * Confirmed, which applies it. IsCustomerLicense guards both steps against license ids that are
 * not the customer's. Two GET endpoints move payment or expiry dates, but only when the public URL
 * matches a test host or localhost.
 */
using System.Web.Mvc;
using LicenseBase.Db.Action;
using LicenseBase.JSON;
using OnlineBase;
using SharedWorkspace.Models;
using LicenseBase.LocalLicense;
using LicenseBase.Security;
using System.Collections.Generic;
using System;
using System.Linq;
using PelviLin.LicenseLib;
using ALTALIXBase;

namespace SharedWorkspace.Controllers
{
    /// <summary>
    /// The controller declares no fields, so every action reads the user through
    /// UserLogin.CurrentUser and creates its own CustomerAction, and no state is carried between
    /// requests.
    /// </summary>
    public class CustomerAccountController : BaseController
    {
        /// <summary>
        /// Builds the account summary. A demo license that is not an office purchase takes the demo
        /// branch; otherwise the regular license, or the demo as a fallback, decides between the
        /// office-purchase view and the subscription view.
        /// </summary>
        [LimitedAdminAccessAttr()]
        [Authorize()]
        public ActionResult Index()
        {            
            ViewBag.limitedaccess = UserLogin.CurrentUser.LimitedAccess;
            // Local installations have no online subscription to show, so they go straight to the
            // license-key page.
            if (LicenseHandler.IsLocalInstallation())
                return RedirectToAction("LicenseKey");
            CustomerAction action = new CustomerAction(UserLogin.CurrentUser.DbUser.Customer_Id);

            JSONLicense altalixLicense = action.GetALTALIXLicense();
            // Billing links appear only for a regular license that was not bought as an office
            // purchase.
            if (altalixLicense != null && !altalixLicense.OfficePurchase)
            {
                ViewBag.showbilling = true;
            }
            else
            {
                ViewBag.showbilling = false;
            }
            ViewBag.showwaitplease = false;

            ViewBag.isadmin = UserLogin.CurrentUser.DbUser.Admin;
            ViewBag.forcepassword = UserLogin.CurrentUser.DbUser.ForcePassword;
            ViewBag.acceptedeula = UserLogin.CurrentUser.DbUser.AcceptedSWSEULA;
            // A name shorter than two characters, for example "A", sets forcename so the view can
            // ask for a proper name.
            ViewBag.forcename = UserLogin.CurrentUser.DbUser.Name.Length < 2;

            var demo = new CustomerAction(UserLogin.CurrentUser.DbUser.Customer_Id).GetALTALIXDemoLicense();
            if (demo != null && !demo.OfficePurchase)
            {
                ViewBag.isdemouser = true;
                ViewBag.buyurl = Settings.GetSiteRoot() + "/account/buysws?customerid=" + demo.Id;
                // TimeSpan.Days truncates toward zero, so 2 days 23 hours left shows as 2, and an
                // expiry already past gives zero or a negative number.
                ViewBag.daysremaining = (demo.ExpireDate.Value - DateTime.Now).Days;
                ViewBag.isofficepurchase = false;
            }
            else
            {
                JSONLicense lic = action.GetALTALIXLicense();

                ViewBag.isdemouser = false;
                ViewBag.usercount = action.GetALTALIXUserCount();
                // With no regular license the demo license is used instead, for example a demo
                // bought as an office purchase.
                if (lic == null)
                {
                    lic = action.GetALTALIXDemoLicense();
                }

                if (lic.OfficePurchase)
                {
                    ViewBag.isofficepurchase = true;
                    ViewBag.currentlicensecount = lic.Count;
                    if (lic.ExpireDate.HasValue)
                        ViewBag.nextbilling = lic.ExpireDate.Value.ToShortDateString();
                    else
                        ViewBag.nextbilling = "None";
                }
                else
                {
                    // The subscription is found through the license's subscription id, and its
                    // state decides between the cancelled and the active layout.
                    SubscriptionAction sub = new SubscriptionAction(new LicenseAction(lic.Id).GetSubscriptionId());

                    ViewBag.isofficepurchase = false;
                    ViewBag.nextbilling = lic.ExpireDate.Value.ToShortDateString();

                    ViewBag.currentlicensecount = lic.Count;
                    if (sub.IsDeactivated)
                    {
                        ViewBag.cancelled = true;
                        // Comparing with the nullable ExpireDate is false when it has no value, so
                        // licenseexpired is then false.
                        if (DateTime.Now > lic.ExpireDate)
                        {
                            ViewBag.licenseexpired = true;
                            ViewBag.buyurl = Settings.GetSiteRoot() + "/account/buysws?customerid=" + lic.Id;
                        }
                        else
                        {
                            ViewBag.licenseexpired = false;
                        }

                    }
                    else
                    {
                        ViewBag.cancelled = false;

                        // Only active subscriptions get next-payment details, and these are priced
                        // for the subscription that was just loaded.
                        var nextPayment = new LicenseAction(lic.Id).GetNextPayment(sub);

                        ViewBag.currentlicensecount = lic.Count;
                        ViewBag.nextpaymentamount = nextPayment.NextBillingCustomerGrossPrice;
                        ViewBag.nextpaymentcurrency = nextPayment.PriceCurrencyId;
                        ViewBag.licenseid = lic.Id;
                        ViewBag.nextlicensecount = sub.GetNextCount();
                        // The subscription's next count being above the license count, for example
                        // 12 against 10, means an increase is not yet reflected in the license, so
                        // the view shows a wait message.
                        if (sub.GetNextCount() > lic.Count)
                        {
                            ViewBag.showwaitplease = true;
                        }
                    }
                }
            }

            return View();
        }

        /// <summary>
        /// First step of a seat change: it asks LicenseAction for the price through
        /// ChangeCountFirstCall and renders it for confirmation. The change itself is applied by
        /// Confirmed.
        /// </summary>
        [HttpPost()]
        [LimitedAdminAccessAttr()]
        [Authorize()]
        public ActionResult Confirm(Guid licenseid, int count)
        {
            ViewBag.limitedaccess = UserLogin.CurrentUser.LimitedAccess;
            ViewBag.isofficepurchase = false;
            ViewBag.isadmin = UserLogin.CurrentUser.DbUser.Admin;
            // Stops a posted license id that belongs to neither the customer's license nor their
            // demo license.
            if (!IsCustomerLicense(licenseid))
            {
                return RedirectToAction("index");
            }
            LicenseAction licAction = new LicenseAction(licenseid);
            var upgrade = licAction.ChangeCountFirstCall(count);
            ViewBag.instantfee = upgrade.AlignmentCustomerGrossPrice;
            ViewBag.currency = upgrade.PriceCurrencyId;
            ViewBag.licenseid = licenseid;

            ViewBag.showbilling = true;
            ViewBag.acceptedeula = UserLogin.CurrentUser.DbUser.AcceptedSWSEULA;
            // A positive difference is an increase and a negative one a reduction, for example
            // count 15 against 10 current seats gives 5.
            ViewBag.difference = count - licAction.License.Count;
            ViewBag.count = count;
            return View();
        }

        /// <summary>
        /// Second step of a seat change. It repeats the ownership check, because the posted values
        /// come from the client again.
        /// </summary>
        [HttpPost()]
        [LimitedAdminAccessAttr()]
        [Authorize()]
        public ActionResult Confirmed(Guid licenseid, int count)
        {
            ViewBag.limitedaccess = UserLogin.CurrentUser.LimitedAccess;
            if (!IsCustomerLicense(licenseid))
            {
                return RedirectToAction("index");
            }
            LicenseAction licAction = new LicenseAction(licenseid);
            licAction.ChangeCountSecondCall(count, false);

            return RedirectToAction("index");
        }

        /// <summary>
        /// Checks the regular license first and then the demo license. The result is false when
        /// neither exists or neither id matches.
        /// </summary>
        private bool IsCustomerLicense(Guid licenseid)
        {
            CustomerAction action = new CustomerAction(UserLogin.CurrentUser.DbUser.Customer_Id);
            JSONLicense lic = action.GetALTALIXLicense();
            if (lic != null && lic.Id == licenseid)
            {
                return true;
            }
            JSONLicense demo = action.GetALTALIXDemoLicense();
            return demo != null && demo.Id == licenseid;
        }

        /// <summary>
        /// Lists the customer's payments for the SW application as the view model, alongside the
        /// same header flags Index sets.
        /// </summary>
        [LimitedAdminAccessAttr()]
        [Authorize()]
        public ActionResult Billing()
        {
            JSONLicense altalixLicense = new CustomerAction(UserLogin.CurrentUser.DbUser.Customer_Id).GetALTALIXLicense();
            if (altalixLicense != null && !altalixLicense.OfficePurchase)
            {
                ViewBag.showbilling = true;
            }
            else
            {
                ViewBag.showbilling = false;
            }

            ViewBag.limitedaccess = UserLogin.CurrentUser.LimitedAccess;
            ViewBag.isofficepurchase = false;


            ViewBag.isadmin = UserLogin.CurrentUser.DbUser.Admin;
            ViewBag.forcepassword = UserLogin.CurrentUser.DbUser.ForcePassword;
            ViewBag.acceptedeula = UserLogin.CurrentUser.DbUser.AcceptedSWSEULA;
            ViewBag.forcename = UserLogin.CurrentUser.DbUser.Name.Length < 2;
            List<JSONPayment> payments = new CustomerAction(UserLogin.CurrentUser.DbUser.Customer_Id).GetPayments(OnlineBase.Models.Applications.SW);
            return View(payments);
        }

        /// <summary>
        /// Test-only helper. With a regular license it calls SetLicensePaymentDateNow with the
        /// given time; with only a demo it sets the demo's expiry to time minutes from now, 5 by
        /// default.
        /// </summary>
        [HttpGet()]
        [Authorize()]
        public string Paynow(int time = 5)
        {
            if (!istest())
            {
                return "Nottest";
            }
            CustomerAction customerAction = new CustomerAction(UserLogin.CurrentUser.DbUser.Customer_Id);
            var lic = customerAction.GetALTALIXLicense();
            if (lic != null)
            {
                new LicenseAction(lic.Id).SetLicensePaymentDateNow(time);
            }
            else
            {
                lic = customerAction.GetALTALIXDemoLicense();
                new LicenseAction(lic.Id).SetExpireDate(DateTime.Now.AddMinutes(time));
            }
            return "Ok";
        }

        /// <summary>
        /// The URL is lowercased first, so the match ignores case. It is true when the public URL
        /// contains the fixed test host or "localhost".
        /// </summary>
        public bool istest()
        {
            bool production = ALTALIXSettings.GetPublicUrl().ToLower().Contains("http://test-workspace.example");
            bool local = ALTALIXSettings.GetPublicUrl().ToLower().Contains("localhost");
            return production || local;
        }

        /// <summary>
        /// Same as Paynow, but for the customer's MVO license or MVO demo license.
        /// </summary>
        [HttpGet()]
        [Authorize()]
        public string PaynowMVO(int time = 5)
        {
            if (!istest())
            {
                return "Nottest";
            }
            CustomerAction customerAction = new CustomerAction(UserLogin.CurrentUser.DbUser.Customer_Id);
            var lic = customerAction.GetMVOLicense();
            if (lic != null)
            {
                new LicenseAction(lic.Id).SetLicensePaymentDateNow(time);
            }
            else
            {
                lic = customerAction.GetMVODemoLicense();
                new LicenseAction(lic.Id).SetExpireDate(DateTime.Now.AddMinutes(time));
            }
            return "Ok";
        }

        /// <summary>
        /// Returns to the summary, which reloads license state, after a purchase.
        /// </summary>
        [HttpGet]
        [Authorize()]
        public ActionResult Bought()
        {
            return RedirectToAction("index");
        }

        /// <summary>
        /// Shows company data, the customer's admins and the license serial number.
        /// </summary>
        [LimitedAdminAccessAttr()]
        [Authorize()]
        public ActionResult CompanyInfo()
        {
            ViewBag.limitedaccess = UserLogin.CurrentUser.LimitedAccess;
            ViewBag.isadmin = UserLogin.CurrentUser.DbUser.Admin;
            ViewBag.acceptedeula = UserLogin.CurrentUser.DbUser.AcceptedSWSEULA;




            CustomerAction action = new CustomerAction(UserLogin.CurrentUser.DbUser.Customer_Id);
            JSONLicense altalixLicense = action.GetALTALIXLicense();
            if (altalixLicense != null && !altalixLicense.OfficePurchase)
            {
                ViewBag.showbilling = true;
            }
            else
            {
                ViewBag.showbilling = false;
            }


            // Unlike Index, the demo license is preferred here and the regular license is the
            // fallback.
            JSONLicense lic = action.GetALTALIXDemoLicense();
            if (lic == null)
            {
                lic = action.GetALTALIXLicense();
            }
            ViewBag.isofficepurchase = lic.OfficePurchase;

            // The serial number shown is read by parsing the stored key with SwwLicense.
            var license = new SwwLicense(lic.Key);
            ViewBag.licensekey = license.GetSerialNumber();
            ViewBag.LocalInstallation = true;
            ViewBag.usercount = action.GetALTALIXUserCount();
            ViewBag.showbilling = false;
            ViewBag.licensecount = lic.Count;
            ViewBag.customername = action.Customer.Name;
            IEnumerable<JSONUser> customerAdmins = action.GetCustomerAdmins();

            return View(customerAdmins);
        }

        /// <summary>
        /// OverrideAuthorization clears the Authorize filters set at a higher level, so this page
        /// can be reached without them. usersToRemove comes from the POST redirect when a key has
        /// too few seats.
        /// </summary>
        [OverrideAuthorization()]
        [LimitedAdminAccessAttr()]
        public ActionResult LicenseKey(int usersToRemove = 0)
        {
            ViewBag.acceptedeula = true;


            CustomerAction action = new CustomerAction(UserLogin.CurrentUser.DbUser.Customer_Id);
            // The form starts from the key of the customer's first license.
            LicenseKeyModel model = new LicenseKeyModel(action.GetLicenses().FirstOrDefault().Key);
            model.LinceseUsed = action.GetALTALIXUserCount();
            model.UsersToRemove = usersToRemove;

            ViewBag.isofficepurchase = true;
            ViewBag.SkipLoginCheck = true;
            ViewBag.isadmin = UserLogin.CurrentUser.DbUser.Admin;

            ViewBag.showbilling = false;
            return View(model);
        }

        /// <summary>
        /// Saves a new license key. Keys from the form are trimmed before parsing and saving, and
        /// an anti-forgery token is required.
        /// </summary>
        [HttpPost]
        [LimitedAdminAccessAttr()]
        [OverrideAuthorization()]
        [ValidateAntiForgeryToken()]
        public ActionResult LicenseKey(LicenseKeyModel model)
        {
            ViewBag.acceptedeula = true;
            ViewBag.isofficepurchase = true;
            ViewBag.SkipLoginCheck = true;
            ViewBag.showbilling = false;

            ViewBag.isadmin = UserLogin.CurrentUser.DbUser.Admin;

            CustomerAction action = new CustomerAction(UserLogin.CurrentUser.DbUser.Customer_Id);

            SwwLicense license = new SwwLicense(model.LicenseKey.Trim());

            // A key with fewer seats than current users is refused before saving. For example, 12
            // users and a 10-seat key redirect with usersToRemove=2.
            if (action.GetALTALIXUserCount() > license.GetLicenseCount())
            {
                return RedirectToAction("LicenseKey", new { usersToRemove = action.GetALTALIXUserCount() - license.GetLicenseCount() });
            }

            // If SaveLicenseKey reports failure, the user goes back to the form; on success a
            // confirmation view is shown.
            if (!CustomerAction.SaveLicenseKey(model.LicenseKey.Trim()))
            {
                return RedirectToAction("LicenseKey");
            }

            return View("LicenseKeyUpdated");
        }
    }
}
