/*
 * Loads, changes and reports on one customer account: its users, licenses, email domain and
 * subscriptions. It also offers static queries that pick customers and licenses for expiry notices
 * and for disabling or deleting files. An instance is bound to a customer Id, and the customer
 * record is fetched lazily through LicenseContext.Current and cached. Most writes change that
 * cached record and then save it with a DapperExtensions update. License lookups go by customer
 * and application and wrap the row as JSON through LicenseAction; they feed the license checks,
 * the seat counts and the account summaries. Termination cancels subscriptions first, then deletes
 * users and the customer row, and raises OnTerminate last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using OnlineBase.Models;
using OnlineBase.Converter;
using DapperExtensions;
using LicenseBase.JSON;
using LicenseBase.Db.LazyLoad;
using LicenseBase.Db.Model;
using LicenseBase.JSON.Cleverbridge;
using OnlineBase.JSON;
using System.Globalization;
using ALTALIXBase;
using OnlineBase.Resources.Language;
namespace LicenseBase.Db.Action
{
    public class CustomerAction
    {
        /// <summary>
        /// Thrown by the purchase activation methods when the bound customer is already active; the
        /// string passed to the base is its message key.
        /// </summary>
        public class AlreadyActive : OnlineBase.BaseException
        {
            public AlreadyActive() : base("AlreadyActive") { }
        }

        /// <summary>
        /// Thrown by the purchase activation methods when no customer record can be loaded for Id.
        /// </summary>
        public class UnknownCustomer : OnlineBase.BaseException
        {
            public UnknownCustomer() : base("UnknownCustomer") { }
        }

        /// <summary>
        /// The Guid passed is the Id of the customer being terminated. With several handlers
        /// attached, Invoke returns the last handler's bool, and Terminate discards it.
        /// </summary>
        public delegate bool OnTerminateCustomer(Guid customerid);
        public static event OnTerminateCustomer OnTerminate;
        /// <summary>
        /// Cached lazy wrapper. It is filled by the record constructor, or on the first read of
        /// Customer when only an Id was given.
        /// </summary>
        private Db.LazyLoad.CustomerLazyLoaded customer;
        public LazyLoad.CustomerLazyLoaded Customer
        {
            get
            {
                if (customer == null)
                {
                    // When Get finds nothing, the field stays null, so every later read queries
                    // again and returns null. The activation methods test for that before using
                    // the record.
                    customer = Get(Id) is Customer c ? new LazyLoad.CustomerLazyLoaded(c) : null;
                }

                return customer;
            }

        }

        public Guid Id { get; set; }
        public static Customer Get(Guid Id)
        {
            return LicenseContext.Current.GetCustomerById(Id);
        }

        /// <summary>
        /// The Guid constructor throws a FormatException when the string is not in GUID form.
        /// </summary>
        public static Customer Get(string InternalCustomerId)
        {
            return Get(new Guid(InternalCustomerId));
        }

        public static Customer[] GetByName(string customerName)
        {
            return LicenseContext.Current.GetCustomersByName(customerName);
        }
        /// <summary>
        /// Seeds the cache from a record already in hand, so no lookup is made, and copies its Id.
        /// </summary>
        public CustomerAction(Customer customer)
        {
            this.customer = new LazyLoad.CustomerLazyLoaded(customer);
            this.Id = customer.Id;
        }

        /// <summary>
        /// Stores only the Id. The record is loaded the first time Customer is read.
        /// </summary>
        public CustomerAction(Guid id)
        {
            this.Id = id;
        }

        /// <summary>
        /// Removes the customer row only when no users belong to it. Otherwise the method returns
        /// without deleting anything and without an error.
        /// </summary>
        public void Delete()
        {
            var users = LicenseContext.Current.GetUsersByCustomer(Customer.Id);
            // A null result and an empty result both count as having no users.
            if (users == null || !users.Any())
            {
                DapperExtensions.DapperExtensions.Delete<Customer>(LicenseContext.Current.Connection, Customer);
            }
        }
        /// <summary>
        /// Order matters here. Subscriptions are cancelled, then every user is deleted, then the
        /// customer row is deleted, and the event fires last with the cached record's Id.
        /// </summary>
        public void Terminate()
        {
            // Cancellation runs before any rows are removed; the subscription Ids are read through
            // this customer's licenses.
            CancelCBSubscriptions();
            foreach (var user in LicenseContext.Current.GetUsersByCustomer(Customer.Id))
            {
                new UserAction(user).Delete(true);
            }

            DapperExtensions.DapperExtensions.Delete<Customer>(LicenseContext.Current.Connection, Customer);
            // With no subscribers, the null-conditional call does nothing.
            OnTerminate?.Invoke(Customer.Id);
        }

        /// <summary>
        /// Handles the paid ALTALIX license and the paid MVO license in turn. Each one's
        /// subscription is cancelled only when the license exists and yields a subscription Id.
        /// Demo and free licenses are not looked at.
        /// </summary>
        public void CancelCBSubscriptions()
        {
            var LicenseALTALIX = GetALTALIXLicense();
            if (LicenseALTALIX != null)
            {
                var SubscriptionId = new LicenseAction(LicenseALTALIX.Id).GetSubscriptionId();
                if (SubscriptionId != null)
                {
                    SubscriptionAction sa = new SubscriptionAction(SubscriptionId);
                    sa.CancelSubscription();
                }
            }
            var LicenseMVO = GetMVOLicense();
            if (LicenseMVO != null)
            {
                var SubscriptionId = new LicenseAction(LicenseMVO.Id).GetSubscriptionId();
                if (SubscriptionId != null)
                {
                    SubscriptionAction sa = new SubscriptionAction(SubscriptionId);
                    sa.CancelSubscription();
                }
            }
        }
        /// <summary>
        /// Moves each listed user to this customer by overwriting Customer_Id and saving the row,
        /// one update per user. It then returns the customer as JSON.
        /// </summary>
        public JSONCustomer AddUsers(List<Guid> userids)
        {
            foreach (Guid id in userids)
            {
                DbUser user = LicenseContext.Current.GetUserById(id);
                user.Customer_Id = Customer.Id;
                DapperExtensions.DapperExtensions.Update(LicenseContext.Current.Connection, user);
            }
            return GetJsonCustomer();
        }

        /// <summary>
        /// Undoes file disabling. It runs only when Notified is at or past DisabledFiles in the
        /// enum order. Files are re-enabled user by user, and Notified is then reset to None and
        /// saved. Below that state nothing changes.
        /// </summary>
        public void EnableFiles()
        {
            if (Customer.Notified >= CustomerNotifiedState.DisabledFiles)
            {
                foreach (DbUser user in GetUsers())
                {
                    new UserAction(user).EnableFiles();
                }
                Customer.Notified = CustomerNotifiedState.None;
                DapperExtensions.DapperExtensions.Update<Customer>(LicenseContext.Current.Connection, Customer);
            }
        }
        /// <summary>
        /// Sets and saves the state as given, with no check on the current value.
        /// </summary>
        public void UpdateNotified(CustomerNotifiedState newval)
        {
            Customer.Notified = newval;
            DapperExtensions.DapperExtensions.Update<Customer>(LicenseContext.Current.Connection, Customer);
        }
        /// <summary>
        /// Inserts the domain for this customer under a new Id. It then sends an invite for app to
        /// each user the context returns as having that domain without belonging to this customer.
        /// </summary>
        public void AddEmailDomain(string domain, Applications app)
        {
            EmailDomain ed = new EmailDomain()
            {
                CustomerId = Id,
                Domain = domain,
                Id = Guid.NewGuid()
            };
            DapperExtensions.DapperExtensions.Insert(LicenseContext.Current.Connection, ed);
            IEnumerable<DbUser> dus = LicenseContext.Current.GetUserByDomainNotAssociatedWithCustomer(domain, Id);
            foreach (DbUser du in dus)
            {
                // A failed invite for one user is swallowed, so the loop goes on with the rest.
                // The domain row stays inserted either way.
                try
                {
                    MergeAction.CreateInviteGuid(du.Email, Id, "", app);
                }
                catch (Exception)
                {

                }
            }
        }
        /// <summary>
        /// Returns null when no email domain row is stored for this customer.
        /// </summary>
        public string GetEmailDomain()
        {
            EmailDomain domain = LicenseContext.Current.GetEmailDomainByCustomer(Id);
            if (domain != null)
            {
                return domain.Domain;
            }
            else
            {
                return null;
            }
        }

        public static IEnumerable<Customer> GetDeletableALTALIXCustomers()
        {
            return LicenseContext.Current.GetDeletableALTALIXCustomers();
        }
        public IEnumerable<CustomerSetting> GetSettings()
        {
            return LicenseContext.Current.GetCustomerSettings(Id);
        }

        /// <summary>
        /// Completes activation after a purchase for an inactive customer. If a user with email
        /// already exists, the password must match, and that user is merged in through
        /// ActivateCBPurchaseExistingUser. Otherwise a new user is created on this customer, the
        /// MVO EULA is accepted for it, and an activation mail is sent.
        /// </summary>
        public void ActivateCBPurchase(string name, string email, string password, string activationurl, string purpose, string language)
        {
            if (this.Customer == null)
            {
                throw new UnknownCustomer(); ;//unknown customer
            }
            if (this.Customer.Active)
            {
                throw new AlreadyActive();//already active
            }

            //Does user exist?
            DbUser user = UserAction.Get(email);
            if (user != null)
            {
                user = UserLogin.GetUserAndValidatePassword(email, password); ;

                // A null from the password check means the password did not match. This is
                // reported as InvalidPassword, not as an unknown user.
                if (user == null)
                {
                    throw new UserAction.InvalidPassword();
                }
                //User exist! lets merge!
                ActivateCBPurchaseExistingUser(user);
            }
            else
            {
                //Create a new user!
                var jsonUser = UserAction.CreateUser(email, password, name, true, Id, true, false, language);
                var userAction = new UserAction(jsonUser.UserId);
                userAction.AcceptMVOEULA();
                // The new user's Id is appended as a query string starting with '?', so
                // activationurl is expected to carry no query of its own.
                activationurl += "?userid=" + jsonUser.UserId;
                // The mail goes to the freshly loaded user, in the language stored on that user.
                MailAction.SendActivateAccountAfterCBPurchase(new UserAction(jsonUser.UserId).User, activationurl, Applications.MatchBoard, new UserAction(jsonUser.UserId).User.Language);
            }

        }

        /// <summary>
        /// Merges this purchased customer with the existing user's customer when MergeAction allows
        /// it, then makes that user an admin. When the merge is not allowed, nothing changes and no
        /// error is raised.
        /// </summary>
        public void ActivateCBPurchaseExistingUser(DbUser user)
        {
            if (this.Customer == null)
            {
                throw new UnknownCustomer(); ;//unknown customer
            }
            if (this.Customer.Active)
            {
                throw new AlreadyActive();//already active
            }
            else
            {
                if (MergeAction.IsCBPurchaseMergeLegal(this.Id, user.Id))
                {
                    // The arguments are this customer's Id and the user's current customer Id, in
                    // that order. How the two are combined is decided inside MergeAction.
                    MergeAction.MergeFromTools(this.Id, user.Customer_Id);
                    // The user is read again after the merge so that the Admin change is saved on
                    // top of whatever the merge wrote to that row. Saving the earlier copy would
                    // write its old values back.
                    user = UserAction.Get(user.Id);
                    user.Admin = true;
                    DapperExtensions.DapperExtensions.Update(LicenseContext.Current.Connection, user);
                }
            }

        }

        /// <summary>
        /// Activate(false) deactivates the customer. Either way the cached record is saved.
        /// </summary>
        public void Activate(bool activate = true)
        {
            Customer.Active = activate;
            DapperExtensions.DapperExtensions.Update<Customer>(LicenseContext.Current.Connection, Customer);
        }
        /// <summary>
        /// True when no customer is registered for the domain.
        /// </summary>
        public static bool EmailDomainAvailable(string domain)
        {
            if (LicenseContext.Current.GetCustomerIdByEmailDomain(domain) == null)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Creates a demo ALTALIX license only when the customer has neither a demo nor a paid one;
        /// either case throws AlreadyHasLicenseForApp. Seat count and length come from the demo
        /// application's UserCount and Duration properties. For example, a Duration of 30 gives an
        /// expiry 30 days from the current local time.
        /// </summary>
        public JSONLicense AddALTALIXDemoLicense()
        {
            if (GetALTALIXDemoLicense() != null)
            {
                throw new LicenseAction.AlreadyHasLicenseForApp();
            }

            if (GetALTALIXLicense() != null)
            {
                throw new LicenseAction.AlreadyHasLicenseForApp();
            }
            ApplicationAction appAction = new ApplicationAction(Applications.DemoMatchMakingSystem);

            return LicenseAction.CreateLicense(ErrorMessages.DemoLicense, (int)Applications.DemoMatchMakingSystem, appAction.GetPropertyInt(MultiPropertyType.UserCount), DateTime.Now.AddDays(appAction.GetPropertyInt(MultiPropertyType.Duration)), Id);
        }

        /// <summary>
        /// Same rules as AddALTALIXDemoLicense, applied to the MVO demo and paid pair, using the
        /// DemoMatchBoardViewer application's properties.
        /// </summary>
        public LicenseBase.JSON.JSONLicense AddMVODemoLicense()
        {
            if (GetMVODemoLicense() != null)
            {
                throw new LicenseAction.AlreadyHasLicenseForApp();
            }
            if (GetMVOLicense() != null)
            {
                throw new LicenseAction.AlreadyHasLicenseForApp();
            }
            ApplicationAction appAction = new ApplicationAction(Applications.DemoMatchBoardViewer);

            return LicenseAction.CreateLicense(ErrorMessages.DemoLicense, (int)Applications.DemoMatchBoardViewer, appAction.GetPropertyInt(MultiPropertyType.UserCount), DateTime.Now.AddDays(appAction.GetPropertyInt(MultiPropertyType.Duration)), Id);
        }

        /// <summary>
        /// Converts each user through UserAction.GetJsonUser, one conversion per user.
        /// </summary>
        public List<JSONUser> GetUsersJSON()
        {
            IEnumerable<LicenseBase.Db.Model.DbUser> users = LicenseContext.Current.GetUsersByCustomer(Id);
            List<JSONUser> jsonUsers = new List<JSONUser>();
            foreach (LicenseBase.Db.Model.DbUser user in users)
            {
                jsonUsers.Add(new UserAction(user).GetJsonUser());
            }
            return jsonUsers;
        }

        /// <summary>
        /// True when a free, demo or paid MVO license row exists. These lookups do not check
        /// expiry, so expired rows count.
        /// </summary>
        public bool HasMVOLicense()
        {
            if (GetFreeViewLicense() == null && GetMVODemoLicense() == null && GetMVOLicense() == null)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// The ALTALIX counterpart, without a free license case; expired rows still count.
        /// </summary>
        public bool HasALTALIXLicense()
        {
            if (GetALTALIXDemoLicense() == null && GetALTALIXLicense() == null)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Admin rights are judged from the logged-in user's Admin flag, not from membership in
        /// this customer. Non-admins get a plain Exception. Each row is converted through the JSON
        /// factory, and the caller's own row is marked IsMe.
        /// </summary>
        public List<LicenseBase.JSON.JSONUserWithAccess> GetUsersWithAccess()
        {
            if (UserLogin.CurrentUser.Admin)
            {
                IEnumerable<DbUserWithAccess> users = LicenseContext.Current.GetUsersWithAccessByCustomer(Id);
                List<JSONUserWithAccess> jsonUsers = new List<JSONUserWithAccess>();
                foreach (var user in users)
                {
                    JSONUserWithAccess juser = (JSONUserWithAccess)JsonConverterFactory.Instance.Convert(user);
                    if (juser.UserId == UserLogin.CurrentUser.Id)
                    {
                        juser.IsMe = true;
                    }
                    jsonUsers.Add(juser);
                }
                return jsonUsers;
            }
            throw new Exception("Only admin");
        }

        /// <summary>
        /// Takes licenses away until each license has no more assigned users than its Count.
        /// Non-admins lose the license first, and admins only if that is not enough. For example,
        /// with Count 5, 8 users and 2 non-admins, diff is 3: both non-admins are removed, leaving
        /// 1, and then one admin is removed.
        /// </summary>
        public void DisableExcessUsers()
        {
            foreach (License l in LicenseContext.Current.GetLicenseByCustomerid(this.Id))
            {
                int count = new LicenseAction(l.Id).GetUserCount();
                // A diff of zero or below means the license is within its limit, and it is
                // skipped.
                int diff = count - l.Count;
                if (diff > 0)
                {
                    IEnumerator<DbUser> usersenum;
                    // Which non-admins are removed depends on the order the query returns them.
                    usersenum = LicenseContext.Current.GetUsersOnLicenseNoAdmin(l.Id).GetEnumerator();
                    for (; diff > 0; diff--)
                    {
                        if (usersenum.MoveNext())
                        {
                            new UserAction(usersenum.Current).RemoveUserLicense(l.Id);
                        }
                        else
                        {
                            break;
                        }
                    }
                    // The break leaves diff undecremented, so the admin pass starts with exactly
                    // the number of users still over the limit.
                    if (diff > 0)
                    {
                        usersenum = LicenseContext.Current.GetUsersOnLicenseAdmin(l.Id).GetEnumerator();
                        for (; diff > 0; diff--)
                        {
                            if (usersenum.MoveNext())
                            {
                                new UserAction(usersenum.Current).RemoveUserLicense(l.Id);
                            }
                            else
                            {
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns only the failures, so an empty list means every listed user was deleted. Each
        /// entry carries the user Id and an error code.
        /// </summary>
        public List<JSONBulkResponse> BulkDeleteUsers(List<Guid> userids)
        {
            List<JSONBulkResponse> failed = new List<JSONBulkResponse>();
            foreach (var userid in userids)
            {
                // The logged-in user cannot delete themselves this way; the entry is recorded as
                // "self".
                if (userid == UserLogin.CurrentUser.DbUser.Id)
                {
                    failed.Add(new JSONBulkResponse() { Error = "self", UserId = userid });
                }
                else
                {
                    try
                    {
                        DbUser user = UserAction.Get(userid);
                        // A user who belongs to another customer is reported as "notfound", the
                        // same as a missing one, so this call never deletes across customers.
                        if (user == null || user.Customer_Id != Customer.Id)
                        {
                            failed.Add(new JSONBulkResponse() { Error = "notfound", UserId = userid });
                            continue;
                        }
                        new UserAction(user).Delete(false);
                    }
                    catch (Exception ex)
                    {
                        // Any other failure is recorded under the exception's full type name, and
                        // the loop goes on.
                        failed.Add(new JSONBulkResponse() { Error = ex.GetType().ToString(), UserId = userid });
                    }
                }
            }
            return failed;
        }

        /// <summary>
        /// Creates each user on this customer and optionally mails a welcome link. Failures are
        /// collected by email with the exception's full type name, and the rest of the list is
        /// still processed.
        /// </summary>
        public List<JSONBulkResponse> BulkCreateUsers(List<JSONUserExtended> users, bool sendmail, string language)
        {
            List<JSONBulkResponse> failedusers = new List<JSONBulkResponse>();
            foreach (var user in users)
            {
                try
                {
                    // The initial password is a random GUID string, so the user can only get in
                    // through the password reset link built below.
                    var newuser = UserAction.CreateUser(user.Email, Guid.NewGuid().ToString(), user.Name, false, Id, false, true, language);

                    // The reset record and the link are created even when sendmail is false. The
                    // mail names this customer and points to the set-password page.
                    var inviteguid = ALTALIXSettings.MVOHardcodedRootUrl + "account/setpassword?guid=" + new UserAction(newuser.UserId).CreatePasswordReset();
                    if (sendmail)
                    {
                        MailAction.SendWelcomeToCustomerEmail(new UserAction(newuser.UserId).User, Customer.Name, inviteguid, Applications.DemoMatchBoardViewer);
                    }
                }
                catch (Exception ex)
                {
                    failedusers.Add(new JSONBulkResponse() { Error = ex.GetType().ToString(), Email = user.Email });
                }
            }
            return failedusers;
        }

        /// <summary>
        /// Builds the MVO account summary along one of three paths. A non-office demo gets purchase
        /// offers and countdowns. An office purchase gets its seat count and end date. A
        /// subscription gets billing details, plus purchase offers once it is cancelled and
        /// expired.
        /// </summary>
        public JSONCustomerAccountData GetCustomerMVOAccountData(string ipaddress)
        {
            JSONCustomerAccountData jcad = new JSONCustomerAccountData();
            JSONLicense demolicense = GetMVODemoLicense();
            JSONLicense license;
            // Only a demo that was not an office purchase takes this path. An office-purchased
            // demo falls through to the branch below.
            if (demolicense != null && demolicense.OfficePurchase == false)
            {
                license = demolicense;
                jcad.isdemouser = true;
                AddCBInfoToAccountData(jcad, ipaddress, license.Id);
                // TimeSpan.Days drops the fraction: 2.9 days left gives 2, and a demo that expired
                // 1.5 days ago gives -1.
                jcad.daysremaining = (license.ExpireDate.Value - DateTime.Now).Days;
                jcad.isofficepurchase = false;
                jcad.DayUntilFileDeletion = GetDaysUntilFileDeletion(license);
            }
            else
            {
                license = GetMVOLicense();
                jcad.isdemouser = false;
                jcad.usercount = GetMVOUserCount();
                if (license == null)
                {
                    // Without a paid MVO license, the demo one is used; here that is an
                    // office-purchased demo.
                    license = GetMVODemoLicense();
                }

                // For office purchases the expiry date is shown as the next billing date, and no
                // subscription is consulted.
                if (license.OfficePurchase == true)
                {
                    jcad.isofficepurchase = true;
                    jcad.currentlicensecount = license.Count;
                    jcad.nextbilling = license.ExpireDate.Value.ToShortDateString();

                }
                else
                {
                    SubscriptionAction sa = new SubscriptionAction(new LicenseAction(license.Id).GetSubscriptionId());
                    jcad.isofficepurchase = false;
                    jcad.nextbilling = license.ExpireDate.Value.ToShortDateString();
                    jcad.PaymentPeriod = Convert.ToInt32(Convert.ToDecimal(sa.BillingIntervalDays(license.Id))/354m - 0.5m);
                    jcad.currentlicensecount = license.Count;
                    // A deactivated subscription is shown as cancelled. Purchase links and the
                    // file deletion countdown are added only once the license has passed its
                    // expiry.
                    if (sa.IsDeactivated)
                    {
                        jcad.cancelled = true;
                        if (DateTime.Now > license.ExpireDate)
                        {
                            jcad.licenseexpired = true;
                            AddCBInfoToAccountData(jcad, ipaddress, license.Id);
                            jcad.DayUntilFileDeletion = GetDaysUntilFileDeletion(license);
                        }
                        else
                        {
                            jcad.licenseexpired = false;
                        }

                    }
                    else
                    {
                        jcad.cancelled = false;

                        // For a live subscription, the next gross price and currency come from the
                        // subscription's upcoming payment.
                        CBJSONUpdateSubscriptionItemResponse upcomingpayment = new LicenseAction(license.Id).GetNextPayment(sa);
                        jcad.currentlicensecount = license.Count;
                        jcad.nextpaymentamount = upcomingpayment.NextBillingCustomerGrossPrice;
                        jcad.nextpaymentcurrency = upcomingpayment.PriceCurrencyId;
                        jcad.licenseid = license.Id;
                        jcad.nextlicensecount = sa.GetNextCount();
                        // A next count above the current count shows a waiting notice to the user.
                        if (sa.GetNextCount() > license.Count)
                        {
                            jcad.showwaitplease = true;
                        }
                    }
                }
            }

            return jcad;

        }

        /// <summary>
        /// Scans the installed specific cultures, builds each one's RegionInfo from its LCID, and
        /// returns the symbol of the first region whose ISO currency code matches code, ignoring
        /// case. First throws an InvalidOperationException when no region matches.
        /// </summary>
        private string GetCurrencySymbol(string code)
        {
            return CultureInfo.GetCultures(CultureTypes.InstalledWin32Cultures)
                              .Where(culture => culture.Name.Length > 0 && !culture.IsNeutralCulture)             // Filter to reduce overhead
                              .Select(culture => new { culture, region = new RegionInfo(culture.LCID) })          // Select a culture and its region
                              .Where(c => string.Equals(c.region.ISOCurrencySymbol, code, StringComparison.InvariantCultureIgnoreCase))   // Match ISO code
                              .Select(c => c.region)
                              .First()
                              .CurrencySymbol;
        }
        /// <summary>
        /// Returns null when the license has expired but the customer holds a valid paid or demo
        /// MatchMakingSystem license. Otherwise it returns the days left before files are deleted,
        /// which also applies when the license has not yet expired.
        /// </summary>
        private int? GetDaysUntilFileDeletion(JSONLicense license)
        {
            if (license.ExpireDate < DateTime.Now)
            {
                JSONLicense newlicense = GetValidLicense(Applications.MatchMakingSystem);
                if (newlicense == null)
                {
                    newlicense = GetValidLicense(Applications.DemoMatchMakingSystem);
                }
                if (newlicense != null)
                {
                    return null; // No file deletion
                }
            }
            // Convert.ToInt32 rounds the elapsed days to the nearest whole number. For example,
            // with DaysBeforeDeleteFiles -30 and an expiry 5 days ago, the result is 30 - 5 = 25.
            return (SWSettings.Instance.DaysBeforeDeleteFiles * -1) - Convert.ToInt32((DateTime.Now - license.ExpireDate.Value).TotalDays);
        }
        /// <summary>
        /// Fills the three purchase links and the per-month prices shown to a customer who can buy.
        /// Each link carries the license Id in its customerid parameter.
        /// </summary>
        private void AddCBInfoToAccountData(JSONCustomerAccountData jcad, string ipaddress, Guid licenseId)
        {
            // Always like these
            jcad.buyurl1year = OnlineBase.Settings.GetSiteRoot() + "/account/PurchaseMVO?customerid=" + licenseId.ToString() + "&redirecturl=https://shop.example/181/purl-mvo_1yr";
            jcad.buyurl2year = OnlineBase.Settings.GetSiteRoot() + "/account/PurchaseMVO?customerid=" + licenseId.ToString() + "&redirecturl=https://shop.example/181/purl-mvo_2yr";
            jcad.buyurl3year = OnlineBase.Settings.GetSiteRoot() + "/account/PurchaseMVO?customerid=" + licenseId.ToString() + "&redirecturl=https://shop.example/181/purl-mvo_3yr";

            // Costumer txt options
            CBJSONGenerateCartPreviewResponse previewCart = CleverbridgeActionNew.GenerateCartPreview(ipaddress, "https://shop.example/181/?scope=checkout&cart=161730");
            // Only the first cart item's gross total is used as the one-year price.
            decimal priceOneYear = previewCart.Cart.CartItems[0].TotalPrice.Gross;
            // Prices are per month, with 10% off for two years and 20% off for three, rounded to
            // cents away from zero. For example, a gross of 120 gives 10.00, 9.00 and 8.00.
            // ToString uses the current culture.
            jcad.OneYearPrice = Math.Round(priceOneYear / 12, 2, MidpointRounding.AwayFromZero).ToString();
            jcad.TwoYearPrice = Math.Round(priceOneYear * 2 * 0.9m / 24, 2, MidpointRounding.AwayFromZero).ToString();
            jcad.ThreeYearPrice = Math.Round(priceOneYear * 3 * 0.8m / 36, 2, MidpointRounding.AwayFromZero).ToString();
            // The cart's ISO currency code is turned into a display symbol, such as a code
            // matching EUR giving that region's symbol.
            jcad.CurrencyId = GetCurrencySymbol(previewCart.Cart.CartItems[0].TotalPrice.CurrencyId);
        }
        /// <summary>
        /// Summarises the MVO license and its users for the company page. A demo license takes
        /// precedence over a paid one, and IsDemoAccount tells which was used.
        /// </summary>
        public JSONCompanyInfoData GetCompanyInfoData()
        {
            JSONCompanyInfoData jcid = new JSONCompanyInfoData();
            JSONLicense license = GetMVODemoLicense();
            jcid.IsDemoAccount = false;

            if (license == null)
            {
                license = GetMVOLicense();

            }
            else
            {
                jcid.IsDemoAccount = true;
            }

            jcid.isofficepurchase = license.OfficePurchase;
            jcid.licensekey = license.Key;
            jcid.licensecount = license.Count;

            if (license.ExpireDate.HasValue)
            {
                // An expired license reports zero seats. A license without an expiry keeps its
                // count.
                if (license.ExpireDate.Value < DateTime.Now)
                {
                    jcid.licensecount = 0;
                }
            }

            jcid.customername = Customer.Name;
            jcid.usercount = GetMVOUserCount();
            jcid.admins = GetCustomerAdmins().ToList();

            return jcid;
        }
        public static IEnumerable<Customer> GetCustomersWithExpireLicensesInterval(int from, int to)
        {
            return LicenseContext.Current.GetCustomersWithExpiredLicensesInterval(from, to);
        }

        /// <summary>
        /// Collects non-Free licenses of customers in the expiry window from to - 10 up to to that
        /// still need a deletion notice. For example, to 20 gives a window of 10 to 20.
        /// </summary>
        public static IEnumerable<License> GetLicensesForNotifyDelete(int to)
        {
            List<License> toNotify = new List<License>();
            int from = to - 10;
            foreach (Customer c in GetViableForDelete(from, to))
            {
                var licenses = new CustomerAction(c).GetLicenses();
                foreach (var license in licenses)
                {
                    if (license.ApplicationId != (int)Applications.Free)
                    {
                        LicenseAction licenseAction = new LicenseAction(license);
                        int? mailsSent = licenseAction.GetProperty<int?>(MultiPropertyType.MailsSent);
                        // A license with MailsSent of 15 and to of 20 is skipped. A license with
                        // MailsSent of 25, or with no value, is included.
                        if (!mailsSent.HasValue || mailsSent > to) //mailssent means never/after expire notified
                        {
                            toNotify.Add(license);
                        }
                    }
                }
            }
            return toNotify;
        }

        /// <summary>
        /// Same selection as GetLicensesForNotifyDelete, but it works on joined rows and a
        /// License_Notify value instead of loading each license. Rows with License_Notify at or
        /// below to are skipped.
        /// </summary>
        public static IEnumerable<CustomerWithLicense> GetLicensesForNotifyDeleteFast(int to)
        {
            List<CustomerWithLicense> toNotify = new List<CustomerWithLicense>();
            int from = to - 10;
            foreach (KeyValuePair<Guid, List<CustomerWithLicense>> pair in GetViableForDeleteFast(from, to))
            {
                foreach (CustomerWithLicense license in pair.Value)
                {
                    if (license.License_Notify != null && license.License_Notify <= to)
                    {
                        continue;
                    }
                    toNotify.Add(license);
                }
            }
            return toNotify;
        }
        /// <summary>
        /// Groups the joined rows by customer, ignoring Free licenses. A customer is kept only if
        /// every remaining license is not an office purchase, has an expiry, and expires no later
        /// than now plus to days. For example, with to -30, each license must have expired at least
        /// 30 days ago.
        /// </summary>
        public static Dictionary<Guid, List<CustomerWithLicense>> GetViableForDeleteFast(int from, int to)
        {
            IEnumerable<CustomerWithLicense> customerWithExpiredLicenses = LicenseContext.Current.GetCustomerWithLicenseAndExpiredLicensesInterval(from, to);
            Dictionary<Guid, List<CustomerWithLicense>> customerWithExpiredLicensesDict = new Dictionary<Guid, List<CustomerWithLicense>>();
            Dictionary<Guid, List<CustomerWithLicense>> customerWithExpiredLicensesDict2 = new Dictionary<Guid, List<CustomerWithLicense>>();
            foreach (CustomerWithLicense licenseInfo in customerWithExpiredLicenses)
            {
                // A customer whose rows are all Free never enters the grouping, so it is never
                // returned.
                if (licenseInfo.ApplicationId == Applications.Free)
                    continue;
                if (!customerWithExpiredLicensesDict.ContainsKey(licenseInfo.Customer_Id))
                {
                    customerWithExpiredLicensesDict.Add(licenseInfo.Customer_Id, new List<CustomerWithLicense>());
                }
                customerWithExpiredLicensesDict[licenseInfo.Customer_Id].Add(licenseInfo);
            }
            foreach (KeyValuePair<Guid, List<CustomerWithLicense>> keyvaluepair in customerWithExpiredLicensesDict)
            {
                // Any one office purchase, open-ended license or later expiry keeps the whole
                // customer off the result.
                bool removeCustomer = true;
                foreach (CustomerWithLicense licenseInfo in keyvaluepair.Value)
                {
                    if (licenseInfo.OfficePurchase || licenseInfo.ExpireDate == null || licenseInfo.ExpireDate.Value > DateTime.Now.AddDays(to))
                    {
                        removeCustomer = false;
                        break;
                    }
                }
                if (removeCustomer)
                {
                    customerWithExpiredLicensesDict2.Add(keyvaluepair.Key, keyvaluepair.Value);
                }
            }
            return customerWithExpiredLicensesDict2;
        }

        /// <summary>
        /// Applies the same keep rule as GetViableForDeleteFast, but per customer record, with one
        /// license query each.
        /// </summary>
        public static List<Customer> GetViableForDelete(int from, int to)
        {
            List<Customer> toDelete = new List<Customer>();
            IEnumerable<Customer> customersWithExpiredLicenses = GetCustomersWithExpireLicensesInterval(from, to);
            foreach (Customer c in customersWithExpiredLicenses)
            {
                IEnumerable<License> licenses = new CustomerAction(c).GetLicenses();
                bool removeCustomer = true;
                foreach (License license in licenses)
                {
                    // Free licenses are ignored. Unlike the fast variant, a customer whose
                    // licenses are all Free, or who has none, stays true and is returned.
                    if (license.ApplicationId == (int)Applications.Free)
                        continue;
                    if (license.OfficePurchase || license.ExpireDate == null || license.ExpireDate.Value > DateTime.Now.AddDays(to))
                    {
                        removeCustomer = false;
                        break;
                    }
                }
                if (removeCustomer)
                {
                    toDelete.Add(c);
                }
            }
            return toDelete;
        }

        /// <summary>
        /// Selects customers whose licenses all expired in the window from DaysBeforeDeleteFiles -
        /// 10 up to DaysBeforeDeleteFiles and whose files are not yet marked deleted. One
        /// representative row is returned per customer.
        /// </summary>
        public static IEnumerable<CustomerWithLicense> GetCustomersForFileDeleteFast()
        {
            List<CustomerWithLicense> toDelete = new List<CustomerWithLicense>();

            int to = SWSettings.Instance.DaysBeforeDeleteFiles;
            int from = to - 10;
            foreach (KeyValuePair<Guid, List<CustomerWithLicense>> pair in GetViableForDeleteFast(from, to))
            {
                // Every group holds at least one row, so index 0 is always present. Its Notified
                // value is compared by enum order.
                if (pair.Value[0].Notified < CustomerNotifiedState.DeletedFiles)
                {
                    toDelete.Add(pair.Value[0]);
                }
            }
            return toDelete;
        }

        /// <summary>
        /// Same pattern as GetCustomersForFileDeleteFast, for customers whose licenses expired
        /// between 10 days ago and now and whose files are not yet disabled.
        /// </summary>
        public static IEnumerable<CustomerWithLicense> GetCustomersForFileDisableFast()
        {
            List<CustomerWithLicense> toDelete = new List<CustomerWithLicense>();
            int from = -10;
            int to = 0;
            foreach (KeyValuePair<Guid, List<CustomerWithLicense>> pair in GetViableForDeleteFast(from, to))
            {
                if (pair.Value[0].Notified < CustomerNotifiedState.DisabledFiles)
                {
                    toDelete.Add(pair.Value[0]);
                }
            }
            return toDelete;
        }


        public IEnumerable<License> GetLicenses()
        {
            return LicenseContext.Current.GetLicenseByCustomerid(Id);
        }

        public void DeleteAllInvites()
        {
            LicenseContext.Current.DeleteInvitesToCustomer(Id);
        }

        /// <summary>
        /// When id is given, the customer is inserted under that key; otherwise Id is not set here.
        /// Name, purpose and active flag are stored as passed, and the result is read from the
        /// inserted record.
        /// </summary>
        public static JSONCustomer CreateCustomer(string name, string purpose = null, bool active = true, Guid? id = null)

        {
            Customer customer = new Customer()
            {
                Name = name,
                Purpose = purpose,
                Active = active,
            };
            if (id != null)
            {
                customer.Id = id.Value;
            }
            DapperExtensions.DapperExtensions.Insert(LicenseContext.Current.Connection, customer);
            return new CustomerAction(customer).GetJsonCustomer();
        }

        /// <summary>
        /// Converts the cached record through the JSON factory, so the result reflects unsaved
        /// in-memory changes as well.
        /// </summary>
        public JSONCustomer GetJsonCustomer()
        {
            return (JSONCustomer)JsonConverterFactory.Instance.Convert(Customer);
        }

        /// <summary>
        /// Changes the cached record, saves it, and returns it as JSON.
        /// </summary>
        public JSONCustomer Rename(string name)
        {
            Customer.Name = name;
            DapperExtensions.DapperExtensions.Update<Customer>(LicenseContext.Current.Connection, Customer);
            return GetJsonCustomer();
        }

        /// <summary>
        /// Only Name and Active are copied from jc; other fields keep their stored values.
        /// </summary>
        public JSONCustomer Update(JSONCustomer jc)
        {
            Customer.Name = jc.Name;
            Customer.Active = jc.Active;
            DapperExtensions.DapperExtensions.Update<Customer>(LicenseContext.Current.Connection, Customer);
            return GetJsonCustomer();
        }

        

        /// <summary>
        /// This and the following per-application getters look up one license row by customer and
        /// application. They return null when none is stored and do not check expiry.
        /// </summary>
        public JSONLicense GetALTALIXDemoLicense()
        {
            License l = LicenseContext.Current.GetlicenseByCustomerAndApplication(Id, Applications.DemoMatchMakingSystem);
            if (l != null)
            {
                return new LicenseAction(l).GetJSONLicense();
            }

            return null;
        }

        public JSONLicense GetMVODemoLicense()
        {
            License l = LicenseContext.Current.GetlicenseByCustomerAndApplication(Id, Applications.DemoMatchBoardViewer);
            if (l != null)
            {
                return new LicenseAction(l).GetJSONLicense();
            }
            return null;
        }

        public JSONLicense GetMVOLicense()
        {
            License l = LicenseContext.Current.GetlicenseByCustomerAndApplication(Id, Applications.MatchBoard);
            if (l != null)
            {
                return new LicenseAction(l).GetJSONLicense();
            }
            return null;
        }

        public JSONLicense GetFreeViewLicense()
        {
            License l = LicenseContext.Current.GetlicenseByCustomerAndApplication(Id, Applications.Free);
            if (l != null)
            {
                return new LicenseAction(l).GetJSONLicense();
            }
            return null;
        }

        public JSONLicense GetLicense(Applications app)
        {
            License l = LicenseContext.Current.GetlicenseByCustomerAndApplication(Id, app);
            if (l != null)
            {
                return new LicenseAction(l).GetJSONLicense();
            }
            return null;
        }

        /// <summary>
        /// Unlike GetLicense, this uses the context's valid-license query.
        /// </summary>
        public JSONLicense GetValidLicense(Applications app)
        {
            License l = LicenseContext.Current.GetValidLicenseByCustomerAndApplication(Id, app);
            if (l != null)
            {
                return new LicenseAction(l).GetJSONLicense();
            }
            return null;
        }

        /// <summary>
        /// Prefers a valid paid MVO license and falls back to a valid demo. It returns seats minus
        /// assigned users, or 0 without either. The result can be negative: Count 5 with 7 users
        /// gives -2.
        /// </summary>
        public int GetAvailableMVOLicenseCount()
        {
            JSONLicense license = GetValidLicense(Applications.MatchBoard);
            if (license == null)
            {
                license = GetValidLicense(Applications.DemoMatchBoardViewer);
            }
            if (license == null)
            {
                return 0;
            }
            else
            {
                return license.Count - new LicenseAction(license.Id).GetUserCount();
            }

        }

        /// <summary>
        /// The ALTALIX counterpart of GetAvailableMVOLicenseCount, with the same fallback and
        /// arithmetic.
        /// </summary>
        public int GetAvailableALTALIXLicenseCount()
        {
            JSONLicense license = GetValidLicense(Applications.MatchMakingSystem);
            if (license == null)
            {
                license = GetValidLicense(Applications.DemoMatchMakingSystem);
            }
            if (license == null)
            {
                return 0;
            }
            else
            {
                return license.Count - new LicenseAction(license.Id).GetUserCount();
            }

        }

        public int GetUserCount()
        {
            return LicenseContext.Current.GetUserCountOnCustomer(Id);
        }

        public JSONLicense GetALTALIXLicense()
        {
            License l = LicenseContext.Current.GetlicenseByCustomerAndApplication(Id, Applications.MatchMakingSystem);
            if (l != null)
            {
                return new LicenseAction(l).GetJSONLicense();
            }
            return null;
        }

        public int GetALTALIXUserCount()
        {
            JSONLicense license = GetALTALIXLicense();
            if (license == null)
            {
                license = GetALTALIXDemoLicense();
            }
            // Throws when the customer has neither a paid nor a demo ALTALIX licence.
            return LicenseContext.Current.GetUserCountOnLicense(license.Id);
        }

        public int GetMVOUserCount()
        {
            JSONLicense license = GetMVOLicense();
            if (license == null)
            {
                license = GetMVODemoLicense();
            }
            return LicenseContext.Current.GetUserCountOnLicense(license.Id);
        }

        /// <summary>
        /// Uses a separate context query from GetUserCount, although both are keyed by this
        /// customer's Id.
        /// </summary>
        public int GetCustomerUserCount()
        {
            return LicenseContext.Current.GetCustomerUserCount(Id);
        }

        public IEnumerable<DbUser> GetCustomerUsers()
        {
            return LicenseContext.Current.GetUsersByCustomer(Id);
        }
        /// <summary>
        /// Runs the same query as GetCustomerUsers.
        /// </summary>
        public IEnumerable<DbUser> GetUsers()
        {
            return LicenseContext.Current.GetUsersByCustomer(Id);
        }

        /// <summary>
        /// Returns at most count admin emails, in the order GetAdmins yields them. A count of zero
        /// or less gives an empty list.
        /// </summary>
        public List<string> GetAdminEmails(int count)
        {
            var admins = GetAdmins().ToList();
            var returnVal = new List<string>();

            for (var i = 0; i < admins.Count && i < count; i++)
            {
                returnVal.Add(admins[i].Email);
            }

            return returnVal;
        }

        public IEnumerable<JSONUser> GetCustomerAdmins()
        {
            IEnumerable<DbUser> dbadmins = GetAdmins();
            List<JSONUser> admins = new List<JSONUser>();
            foreach (DbUser u in dbadmins)
            {
                JSONUser ju = new UserAction(u).GetJsonUser();
                admins.Add(ju);
            }
            return admins;
        }

        public IEnumerable<DbUser> GetAdmins()
        {
            return LicenseContext.Current.GetAdminsByCustomer(Id);
        }

        /// <summary>
        /// MatchMakingSystem reads the paid ALTALIX license, and any other app reads the paid MVO
        /// license. Only payments with a PDF URL are returned.
        /// </summary>
        public List<JSONPayment> GetPayments(Applications app)
        {
            Guid licenseId;
            if (app == Applications.MatchMakingSystem)
            {
                licenseId = GetALTALIXLicense().Id;
            }
            else
            {
                licenseId = GetMVOLicense().Id;
            }
            IEnumerable<Payment> payments = LicenseContext.Current.GetCustomerPayments(licenseId);
            List<JSONPayment> jpayments = new List<JSONPayment>();
            foreach (Payment p in payments)
            {
                if (p.PdfUrl != null)
                {
                    jpayments.Add(new PaymentAction(p).GetJSONPayment());
                }
            }
            return jpayments;

        }

        public static int GetCustomerCount()
        {
            return LicenseContext.Current.GetCustomerCount();
        }

        /// <summary>
        /// Reads the subscription Id through the paid MVO license; GetALTALIXSubscriptionId below
        /// does the same through the paid ALTALIX license.
        /// </summary>
        public string GetMVOSubscriptionId()
        {
            return new LicenseAction(GetMVOLicense().Id).GetSubscriptionId();
        }
        public string GetALTALIXSubscriptionId()
        {
            return new LicenseAction(GetALTALIXLicense().Id).GetSubscriptionId();
        }

        /// <summary>
        /// pagenr counts from zero and maps to a 1-based inclusive row range. For example, page 2
        /// with 25 per page gives rows 51 to 75.
        /// </summary>
        public static List<JSONCustomer> GetCustomers(int pagenr, int prpage, string search, SortParam sort)
        {
            int from = pagenr * prpage + 1;
            int to = from + prpage - 1;
            IEnumerable<Db.Model.Customer> customers;
            // Only a null search uses the unfiltered query; an empty string still goes through the
            // search overload.
            if (search == null)
            {
                customers = LicenseContext.Current.GetCustomers(from, to, sort);
            }
            else
            {
                customers = LicenseContext.Current.GetCustomers(from, to, search, sort);
            }
            List<JSONCustomer> jsonCustomers = new List<JSONCustomer>();
            foreach (var cust in customers)
            {
                JSONCustomer jc = new CustomerAction(cust).GetJsonCustomer();
                jsonCustomers.Add(jc);
            }
            return jsonCustomers;
        }

        /// <summary>
        /// Same null-versus-search choice as GetCustomers, without paging.
        /// </summary>
        public static List<JSONCustomer> GetAllCustomers(string search, SortParam sort)
        {
            IEnumerable<Db.Model.Customer> customers;
            if (search == null)
            {
                customers = LicenseContext.Current.GetAllCustomers(sort);
            }
            else
            {
                customers = LicenseContext.Current.GetAllCustomers(search, sort);
            }
            List<JSONCustomer> jsonCustomers = new List<JSONCustomer>();
            foreach (var cust in customers)
            {
                JSONCustomer jc = new CustomerAction(cust).GetJsonCustomer();
                jsonCustomers.Add(jc);
            }
            return jsonCustomers;
        }

        public void SetSetting(SettingsType type, String value)
        {
            LicenseContext.Current.UpdateCustomerSetting(Id, type, value);
        }

        /// <summary>
        /// Returns false without touching the database when the key fails validation. Otherwise the
        /// key is stored on a license of the logged-in user's customer.
        /// </summary>
        public static bool SaveLicenseKey(string licensekey)
        {
            var license = new LocalLicense.SwwLicense(licensekey);
            if (!license.IsValid())
            {
                return false;
            }
            CustomerAction ca = new CustomerAction(UserLogin.CurrentUser.DbUser.Customer_Id);
            // Takes the first license the customer query returns; which one that is depends on the
            // query's order.
            License l = ca.GetLicenses().FirstOrDefault();
            l.Key = licensekey;
            DapperExtensions.DapperExtensions.Update(LicenseContext.Current.Connection, l);
            return true;
        }
    }
}
