/*
 * Reads, edits and bills one license row, and offers static helpers that query, create and filter
 * licenses through LicenseContext.Current. An instance is built from either an id or a loaded
 * License, and the License and License_Id properties each fill themselves from the other on first
 * use, so both constructors give access to both. Writes go through
 * LicenseContext.Current.Connection with DapperExtensions Insert, Update and Delete. Seat-count
 * changes also call CleverbridgeActionNew, and take the product and subscription from the latest
 * payment of the license. Count changes come in FirstCall and SecondCall variants that share the
 * same product and branch logic but call the matching Cleverbridge methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using OnlineBase.Converter;
using LicenseBase.Db.Model;
using LicenseBase.JSON;
using DapperExtensions;
using System.Transactions;
using OnlineBase.Models;
using System.Web.SessionState;
using System.Threading;
using System.Net.Mail;
using LicenseBase.Db.LazyLoad;
using System.Net.Http;

namespace LicenseBase.Db.Action
{
    public class LicenseAction
    {

        /// <summary>
        /// Cached license row. It stays null until first read when the instance was built from an
        /// id.
        /// </summary>
        private LicenseLazyLoaded _License;
        public LicenseLazyLoaded License
        {
            get
            {
                if (this._License == null)
                {
                    // Loads by License_Id only when nothing is cached yet. If the lookup returns
                    // no License, the field stays null and the next read tries the lookup again.
                    this._License = LicenseBase.Db.LicenseContext.Current.GetLicenseById(License_Id) is License l ? new LicenseLazyLoaded(l) : null;
                }
                return this._License;
            }
        }

        private Guid? _License_Id;
        public Guid License_Id
        {
            get
            {
                // When the instance was built from a License object, the id is unset and is taken
                // from that cached row on first read.
                if (!this._License_Id.HasValue)
                {
                    this._License_Id = License.Id;
                }
                return this._License_Id.Value;
            }
        }

        public LicenseAction(Guid id)
        {
            this._License_Id = id;
        }

        public bool IsDemo
        {
            get
            {
                // Application ids -1 and -2 count as demo here. The same pair is also what the
                // expiry queries below keep without checking the subscription.
                return License.ApplicationId == -2 || License.ApplicationId == -1;
            }
        }

        /// <summary>
        /// Leaves _License_Id empty, so License_Id is later read from this object rather than
        /// looked up.
        /// </summary>
        public LicenseAction(LicenseBase.Db.Model.License lice)
        {
            this._License = new LicenseLazyLoaded(lice);
        }



        public static LicenseBase.Db.Model.License Get(Guid licenseid)
        {
            return LicenseBase.Db.LicenseContext.Current.GetLicenseById(licenseid);
            
        }

        public static LicenseBase.Db.Model.License GetByCBId(string id)
        {
            // Finds property rows of type CBInternalReferenceId whose value equals id. If several
            // licenses carry the same reference, only the first returned row is used.
            var lprops = PropertyAction<LicenseBase.Db.Model.MultiPropertyType>.GetLicensePropertiesByValue(MultiPropertyType.CBInternalReferenceId, id);
            if (lprops.Any())
            {
                return Get(lprops.FirstOrDefault().License_Id);
            }
            return null;
        }

        public LicenseBase.JSON.JSONLicense GetJSONLicense()
        {
            // The converter returns an object that is cast to JSONLicense. It is given the cached
            // lazy-loaded license, not a fresh row.
            return (JSONLicense)JsonConverterFactory.Instance.Convert(this.License);
        }

        public static List<JSONLicense> GetUserLicenses(Guid userid)
        {
            var list = LicenseContext.Current.GetLicensesByUserId(userid);
            List<LicenseBase.JSON.JSONLicense> res = new List<JSONLicense>();
            foreach (var license in list)
            {
                // Each row is wrapped in its own LicenseAction, so no database reload happens per
                // license before conversion.
                res.Add(new LicenseAction(license).GetJSONLicense());
            }
            return res;
        }

        public void AddCBReference(string reference)
        {
            // Stores the reference through the string overload of SetProperty. That overload
            // inserts the property if it is missing and rewrites it only when the value differs,
            // and GetByCBId reads it back.
            this.SetProperty(MultiPropertyType.CBInternalReferenceId, reference);
        }

        public static IEnumerable<LicenseBase.Db.Model.License> GetMVOLicensesWithDaysToExpire(int to)
        {
            // The query window is the 30 values up to to. For example, to = 60 gives from = 30 and
            // asks the context for licenses between 30 and 60.
            var from = to - 30;

            var licenses = LicenseContext.Current.GetMVOLicensesByExpireDate(from, to);
            List<LicenseBase.Db.Model.License> res = new List<License>();
            foreach (var license in licenses)
            {
                // Licenses with application id -1 or -2 are returned without any subscription
                // check. Every other license costs one subscription lookup and is kept only when
                // that subscription is deactivated.
                if (license.ApplicationId == -1 || license.ApplicationId == -2)
                {
                    res.Add(license);
                }
                else
                {
                    var la = new LicenseAction(license);
                    var sa = new SubscriptionAction(la.GetSubscriptionId());
                    if (sa.IsDeactivated)
                    {
                        res.Add(license);
                    }
                }

            }
            return res;
        }

        /// <summary>
        /// This is the same 30 day window and the same filtering as the MVO variant, applied to ALTALIX
        /// licenses.
        /// </summary>
        public static IEnumerable<LicenseBase.Db.Model.License> GetALTALIXLicensesWithDaysToExpire(int to)
        {
            var from = to - 30;

            var licenses = LicenseContext.Current.GetALTALIXLicensesByExpireDate(from, to);
            List<LicenseBase.Db.Model.License> res = new List<License>();
            foreach (var license in licenses)
            {
                if (license.ApplicationId == -1 || license.ApplicationId == -2)
                {
                    res.Add(license);
                }
                else
                {
                    var la = new LicenseAction(license);
                    var sa = new SubscriptionAction(la.GetSubscriptionId());
                    if (sa.IsDeactivated)
                    {
                        res.Add(license);
                    }
                }

            }
            return res;
        }

        /// <summary>
        /// Delegates to the context. What is removed along with the license row depends on
        /// DeleteLicense.
        /// </summary>
        public static void Delete(Guid licenseid)
        {
            LicenseBase.Db.LicenseContext.Current.DeleteLicense(licenseid);
        }

        public static string GetAppName(int App_Id)
        {
            return LicenseBase.Db.LicenseContext.Current.GetAppName(App_Id);
        }

        public LicenseBase.Db.Model.License Get()
        {
            // Reads the row again from the database by id, bypassing the cached License. Changes
            // made elsewhere since loading show up here, but the cache is not refreshed.
            return LicenseContext.Current.Connection.Get<Model.License>(License.Id);
        }

        public void ChangeCustomer(Guid newcustomerid)
        {
            // Mutates the cached row and then writes the whole row back. Any other edited fields
            // on the cached object are saved too.
            this.License.Customer_Id = newcustomerid;
            LicenseContext.Current.Connection.Update<Model.License>(this.License);
        }

        public static Guid? GetDomainCustomerId(string email)
        {
            // The MailAddress constructor throws for a null, empty or malformed string. The lookup
            // then uses only the host part after the @ sign.
            MailAddress ma = new MailAddress(email);
            var host = ma.Host;
            return LicenseContext.Current.GetCustomerIdByEmailDomain(host);
        }

        public static LicenseBase.Db.Model.License GetRelatedLicense(string licenseId)
        {
            Guid uguid;
            var useGuid = false;
            // The string is parsed as a Guid up front, but that id is only used when no license
            // has this value as its Cleverbridge reference.
            if (Guid.TryParse(licenseId, out uguid))
            {
                useGuid = true;
            }
            // The Cleverbridge reference takes priority. A string that is both a reference and a
            // license Guid resolves through the reference.
            var lic = GetByCBId(licenseId);
            if (lic != null)
            {
                return lic;
            }

            if (useGuid)
            {
                lic = Get(uguid);
            }

            return lic;
        }

        public static IEnumerable<DbUser> DeleteExpiredInactiveUsers()
        {
            return LicenseContext.Current.DeleteExpiredInactiveUsers();
        }

        public string GetProductId()
        {
            // Uses the product of the latest payment. If that product is marked as an upgrade, it
            // returns the product id of the application it upgrades instead.
            var latestpayment = LicenseContext.Current.GetLatestPaymentByLicenseIdNoXml(this.License_Id);
            var cbapp = new CBApplicationAction(latestpayment.ProductId);
            if (cbapp.CBApplication.Upgrade)
            {
                return cbapp.GetUpgradeFor().ProductId;
            }
            else
            {
                return cbapp.CBApplication.ProductId;
            }
        }

        public static JSONUserExtended CreateDemo(string email, string password, string name, string activationurl, OnlineBase.Models.Applications App, bool sendmail = true, string purpose = null, string language = "")
        {
            // Always throws, so callers cannot create a demo through this path.
            throw new Exception ("Cant create demo in local installation");
        }

        /// <summary>
        /// This method never returns a value. It always throws, and only chooses which exception.
        /// Application -1 checks for ALTALIX or ALTALIX demo licenses, and every other value checks for a
        /// FreeView license.
        /// </summary>
        public static JSONUserExtended CreateDemoExistingUser(DbUser user, OnlineBase.Models.Applications app)
        {
            // The customer of the given user is the one checked for existing licenses. The app
            // value decides which lookups run.
            var customer = new CustomerAction(user.Customer_Id);
            if ((int)app == -1)
            {
                if (customer.GetALTALIXLicense() != null || customer.GetALTALIXDemoLicense() != null)
                {
                    throw new AlreadyHasLicenseForApp();
                }
                else
                {
                    throw new UserAlreadyExists();
                }
            }
            else
            {
                if (customer.GetFreeViewLicense() != null)
                {
                    throw new AlreadyHasLicenseForApp();
                }
                else
                {
                    throw new UserAlreadyExists();
                }
            }
        }

        public int GetUserCount()
        {
            return LicenseContext.Current.GetLicenseUsedCount(License_Id);
        }

        public IEnumerable<DbUser> GetAdmins()
        {
            return LicenseContext.Current.GetAdminsByLicense(License_Id);
        }

        public IEnumerable<DbUser> GetUsersNoAdmins()
        {
            return LicenseContext.Current.GetUsersByLicenseNoAdmins(License_Id);
        }

        public LicenseBase.JSON.Cleverbridge.CBJSONUpdateSubscriptionItemResponse GetNextPayment(SubscriptionAction sa)
        {
            // Resolves the product id the same way GetProductId does, then asks Cleverbridge for a
            // decrease preview at the count the subscription reports as next. The currency is
            // copied from the latest payment, since it is set on the response separately.
            var latestpayment = LicenseContext.Current.GetLatestPaymentByLicenseIdNoXml(this.License_Id);
            var cbapp = new CBApplicationAction(latestpayment.ProductId);
            var pid = "";
            if (cbapp.CBApplication.Upgrade)
            {
                pid = cbapp.GetUpgradeFor().ProductId;
            }
            else
            {
                pid = cbapp.CBApplication.ProductId;
            }
            var decreaseResponse = CleverbridgeActionNew.DecreaseLicenseFirstCall(latestpayment.SubscriptionId, pid, sa.GetNextCount());
            decreaseResponse.PriceCurrencyId = latestpayment.Currency;
            return decreaseResponse;
        }

        public double GetRemainingValueInManDays()
        {
            // Seat count times the fractional days left until expiry. For example, 5 seats and
            // 10.5 days give 52.5. The result is negative once the license has expired, and
            // reading ExpireDate.Value throws when there is no expiry date.
            return (Convert.ToDouble(License.Count) * (License.ExpireDate.Value - DateTime.Now).TotalDays);
        }

        public void SetExpireDate(DateTime newdate)
        {
            // Only the local license row changes. No billing date is sent to Cleverbridge here,
            // unlike SetLicensePaymentDateNow.
            this.License.ExpireDate = newdate;
            LicenseContext.Current.Connection.Update<Model.License>(this.License);
        }
        public LicenseBase.JSON.Cleverbridge.CBJSONUpdateSubscriptionItemResponse ChangeCountFirstCall(int newcount)
        {
            // Runs before any lookup or remote call. A caller who is not an admin of the owning
            // customer gets AccessDenied and nothing is sent to Cleverbridge.
            CheckSecurity();
            var latestpayment = LicenseContext.Current.GetLatestPaymentByLicenseIdNoXml(this.License_Id);
            var cbapp = new CBApplicationAction(latestpayment.ProductId);
            var pid = "";
            if (cbapp.CBApplication.Upgrade)
            {
                pid = cbapp.GetUpgradeFor().ProductId;
            }
            else
            {
                pid = cbapp.CBApplication.ProductId;
            }
            LicenseBase.JSON.Cleverbridge.CBJSONUpdateSubscriptionItemResponse res = null;
            // A count equal to the current count takes the decrease path. For example, with Count
            // = 5, a newcount of 5 or 3 calls DecreaseLicenseFirstCall with that count.
            if (newcount <= this.License.Count)
            {
            
                res = CleverbridgeActionNew.DecreaseLicenseFirstCall(latestpayment.SubscriptionId, pid, newcount);

            }
            else
            {
                var upgradePid = this.GetUpgradeProductId();
                var discount = LicenseBase.Db.LicenseContext.Current.GetCouponCode(upgradePid, newcount);
                // Adds an item only for the extra seats, under the upgrade product and with any
                // coupon found for that product and the new total. For example, Count = 5 and
                // newcount = 8 adds 3 seats.
                res = CleverbridgeActionNew.AddLicenseItemFirstCall(latestpayment.SubscriptionId, upgradePid, newcount - this.License.Count,discount);
                // The price shown for next billing is replaced by the one from a decrease call at
                // the full new count, because the add-item response covers only the extra seats.
                res.NextBillingCustomerGrossPrice = CleverbridgeActionNew
                    .DecreaseLicenseFirstCall(latestpayment.SubscriptionId, pid, newcount).NextBillingCustomerGrossPrice;

            }
            res.PriceCurrencyId = latestpayment.Currency;
            return res;
        }

        public void UpdateFromTools(JSONLicense jlicense)
        {

            // Copies every editable field from the JSON object except the id, so this row stays
            // the same license even if jlicense carries another id.
            License.Key = jlicense.Key;
            License.ApplicationId = jlicense.ApplicationId;
            License.Count = jlicense.Count;
            License.Active = jlicense.Active;
            License.ExpireDate = jlicense.ExpireDate;
            License.AutoAssign = jlicense.AutoAssign;
            License.Customer_Id = jlicense.Customer_Id;
            License.OfficePurchase = jlicense.OfficePurchase;
            LicenseContext.Current.Connection.Update<Model.License>(License);
        }

        public void UpdateFromTools(CreateAccountModel model)
        {
            // Edits from this model always mark the license as an office purchase.
            License.Count = model.Count;
            License.ExpireDate = model.ExpireDate;
            License.OfficePurchase = true;
            // The application change has to be detected before ApplicationId is overwritten,
            // because the comparison needs the old value.
            var diffapp = false;
            if(License.ApplicationId != (int)model.Application){
                diffapp = true;
            }
            License.ApplicationId = (int)model.Application;
            LicenseContext.Current.Connection.Update<Model.License>(License);
            if (diffapp)
            {
                // Only when the application really changed does each admin get a conversion mail.
                // SW gets the ALTALIX mail and every other application gets the MVO mail, both
                // with the new expiry date.
                foreach(var admin in GetAdmins()){
                    if(License.ApplicationId == (int)Applications.SW){
                        MailAction.ALTALIXDemoConversion(admin, License.ExpireDate.Value);
                    }else{
                        MailAction.MVODemoConversion(admin, License.ExpireDate.Value);
                    }
                }
            }
        }

        public LicenseBase.JSON.Cleverbridge.CBJSONUpdateSubscriptionItemResponse ChangeCountSecondCall(int newcount, bool skipsecurity = false)
        {
            // skipsecurity lets callers that already checked rights, or run without a logged-in
            // user, bypass CheckSecurity.
            if (!skipsecurity)
            {
                this.CheckSecurity();
            }
            var latestpayment = LicenseContext.Current.GetLatestPaymentByLicenseIdNoXml(this.License_Id);
            var cbapp = new CBApplicationAction(latestpayment.ProductId);
            var pid = "";
            if (cbapp.CBApplication.Upgrade)
            {
                pid = cbapp.GetUpgradeFor().ProductId;
            }
            else
            {
                pid = cbapp.CBApplication.ProductId;
            }
            LicenseBase.JSON.Cleverbridge.CBJSONUpdateSubscriptionItemResponse res = null;

            // Same branch rule as ChangeCountFirstCall: counts up to and including the current
            // count only decrease.
            if (newcount <= this.License.Count)
            {
            
                
                res = CleverbridgeActionNew.DecreaseLicenseSecondCall(latestpayment.SubscriptionId, pid, newcount);

            }
            else
            {
                // have to update the content changed,, otherwise we cant add a license item,..
                    var res2 = CleverbridgeActionNew.DecreaseLicenseSecondCall(latestpayment.SubscriptionId, pid, newcount);
                    // The extra seats go in as a new item under the upgrade product, sized
                    // newcount minus the current count, with the coupon for that product and
                    // total.
                    var upgradePid = this.GetUpgradeProductId();
                    var discount = LicenseBase.Db.LicenseContext.Current.GetCouponCode(upgradePid,newcount);

                    res = CleverbridgeActionNew.AddLicenseItemSecondCall(latestpayment.SubscriptionId, upgradePid, newcount - this.License.Count,discount);
                    var sa = new SubscriptionAction(latestpayment.SubscriptionId);
                    // Deactivate runs on a separate thread and waits 30 seconds before it acts.
                    // This method returns the add-item response without waiting for that cleanup.
                    var th = new Thread(this.Deactivate);
                    th.Start();

            }
            res.PriceCurrencyId = latestpayment.Currency;
            return res;
        }

        public string GetUpgradeProductId()
        {
            var latestpayment = LicenseContext.Current.GetLatestPaymentByLicenseIdNoXml(this.License_Id);
            // The upgrade product is looked up from the product of the latest payment, so it
            // follows whichever payment is newest at call time.
            return LicenseContext.Current.GetUpgradeProductId(latestpayment.ProductId);
        }

        public void Deactivate()
        {
            // Blocks its thread for 30 seconds before doing anything. Calling it directly instead
            // of on a thread stalls the caller for that long.
            Thread.Sleep(30 * 1000);
            // Reads the latest payment again after the wait, then leaves only the first item of
            // that subscription active.
            var latestpayment = LicenseContext.Current.GetLatestPaymentByLicenseIdNoXml(this.License_Id);
            var sa = new SubscriptionAction(latestpayment.SubscriptionId);
            sa.DeactivateAllButFirstItem();
        }

        public void SetLicensePaymentDateNow(int time)
        {
            var latestpayment = LicenseContext.Current.GetLatestPaymentByLicenseIdNoXml(this.License_Id);
            // time is in minutes. Only a positive value moves the Cleverbridge billing date, while
            // the local expiry is always set. For example, time = 0 sets expiry to now locally
            // only, and time = 10 moves both to ten minutes ahead.
            if (time > 0)
            {
                CleverbridgeActionNew.UpdateNextBillingDate(latestpayment.SubscriptionId, DateTime.Now.AddMinutes(time));
            }
            // DateTime.Now is read again here, so the stored expiry can differ from the billing
            // date sent above by the time the remote call took.
            this.License.ExpireDate = DateTime.Now.AddMinutes(time);
            LicenseContext.Current.Connection.Update<Model.License>(this.License);
        }


        public void AssignUserToLicense(Guid userid)
        {
            // Each call inserts a new link row with a fresh id. No existing link is checked in
            // this method, so calling it twice for the same user stores two rows.
            var userlic = new UserLicense()
            {
                Id = Guid.NewGuid(),
                License_Id = License_Id,
                User_Id = userid
            };
            LicenseContext.Current.Connection.Insert(userlic);
        }

        public string GetSubscriptionId()
        {
            return LicenseContext.Current.GetSubscriptionIdFromLicenseId(License_Id);
        }

        public void SetProperty(MultiPropertyType Type, string Value)
        {
            // Upsert keyed by license and property type: one property of each type is looked up,
            // then either inserted or updated.
            var licenseproperty = LicenseContext.Current.GetLicensePropertyByLicenseId(License_Id, Type);
            if (licenseproperty == null)
            {
                licenseproperty = new LicenseProperty()
                {
                    Id = Guid.NewGuid(),
                    License_Id = License.Id,
                    Type = Type,
                    Value = Value
                };
                LicenseContext.Current.Connection.Insert(licenseproperty);
            }
            else
            {
                // The string overload writes only when the value actually changed. The int
                // overload below always writes.
                if (licenseproperty.Value != Value)
                {
                    licenseproperty.Value = Value;
                    LicenseContext.Current.Connection.Update(licenseproperty);
                }
            }
        }

        public void SetProperty(MultiPropertyType Type, int Value)
        {
            var licenseproperty = LicenseContext.Current.GetLicensePropertyByLicenseId(License_Id, Type);
            if (licenseproperty == null)
            {
                licenseproperty = new LicenseProperty()
                {
                    Id = Guid.NewGuid(),
                    License_Id = License.Id,
                    Type = Type,
                    Value = "" + Value
                };
                LicenseContext.Current.Connection.Insert(licenseproperty);
            }
            else
            {
                // The int is stored as its decimal string, for example 42 becomes "42", and it is
                // updated even when unchanged.
                licenseproperty.Value = "" + Value;
                LicenseContext.Current.Connection.Update(licenseproperty);
            }
        }

        public void UpdateLicenseProperty(LicenseProperty lp)
        {
            // Writes the given property row as it stands. The row is not checked against this
            // license.
            LicenseContext.Current.Connection.Update(lp);
        }

        public void RemoveProperty(MultiPropertyType type)
        {
            var prop = LicenseContext.Current.GetLicensePropertyByLicenseId(License_Id, type);
            if (prop != null)
            {
                // Does nothing when no property of that type exists. Only the row returned by the
                // lookup is deleted.
                LicenseContext.Current.Connection.Delete(prop);
            }
        }

        public T GetProperty<T>(MultiPropertyType type)
        {
            // Reading and converting to T happen in the context. This method only supplies the
            // license id and type.
            return LicenseContext.Current.GetPropertyByLicense<T>(License_Id, type);
        }


        public static JSONLicense CreateLicense(string key, int applicationid, int count, DateTime? expiredate,Guid customerid,bool officepurchase = false)
        {
            // Resets the notified state of the customer before the new license exists.
            new CustomerAction(customerid).UpdateNotified(CustomerNotifiedState.None);
            var lic = new License()
            {
                Id = Guid.NewGuid(),
                ApplicationId = applicationid,
                Key = key,
                Count = count,
                ExpireDate = expiredate,
                Active = true,
                AutoAssign = true,
                Customer_Id = customerid,
                OfficePurchase = officepurchase
            };
            // The license row is written before users are assigned. If the loop below throws, the
            // license and any assignments made so far are already inserted.
            LicenseContext.Current.Connection.Insert(lic);

            var licenseaction = new LicenseAction(lic.Id);
            var users = new CustomerAction(customerid).GetUsers();
            int i =0;
            foreach (var user in users)
            {
                // For application -1, a user without an email sends an error mail and aborts. This
                // check runs before the count check, so with count = 2 the third user is still
                // checked before the loop stops.
                if (applicationid == -1 && string.IsNullOrEmpty(user.Email))
                {
                    MailAction.SendErrorEmail(OnlineBase.Settings.GetSetting("CleverbridgeErrorEmails"), "A user with no email tried to create altalix license");
                    throw new Exception("A user with no email tried to create altalix license");
                }
                // At most count users are assigned, in the order GetUsers returns them. For
                // example, count = 2 with four users assigns the first two.
                if (i >= count)
                    break;
                licenseaction.AssignUserToLicense(user.Id);
                i++;
            }
            
            // Application -2 and MV also get a separate FreeView license with application id -3,
            // 100000 seats and no expiry.
            if ((applicationid == -2 || applicationid == (int)OnlineBase.Models.Applications.MV) )
            {

                    var freeviewLicense = new LicenseBase.Db.Model.License()
                    {
                        Id = Guid.NewGuid(),
                        ApplicationId = -3,
                        Key = "FreeView",
                        Count = 100000,
                        ExpireDate = null,
                        Active = true,
                        AutoAssign = true,
                        Customer_Id = customerid
                    };
                    LicenseContext.Current.Connection.Insert(freeviewLicense);
                    var freeviewLicenseAction = new LicenseBase.Db.Action.LicenseAction(freeviewLicense);
                    // Every user of the customer is assigned to FreeView, ignoring the seat limit
                    // applied to the main license.
                    foreach (var user in users)
                    {
                        freeviewLicenseAction.AssignUserToLicense(user.Id);
                    }

            }

            // Builds the result from a new action keyed by id, so the license is loaded again from
            // the context before conversion.
            return new LicenseAction(lic.Id).GetJSONLicense();
        }

        public static List<JSONLicense> GetAvailableCustomerLicensesNoDuplicate(Guid customerid)
        {
            var licenses = LicenseContext.Current.GetAvailableCustomerLicenses(customerid);
            List<LicenseBase.JSON.JSONLicense> res = new List<JSONLicense>();
            HashSet<int> AppIds = new HashSet<int>();
            foreach (var license in licenses)
            {
                // Keeps only the first license per application id, in the order the context
                // returns them. Later ones for the same application are skipped.
                if (!AppIds.Contains(license.ApplicationId))
                {
                    res.Add(new LicenseAction(license).GetJSONLicense());
                    AppIds.Add(license.ApplicationId);
                }
            }
            return res;
        }


        public void CheckSecurity()
        {
            // Two separate checks, and both must pass: the current user has to belong to the
            // customer that owns the license and has to be an admin. Either failure throws
            // AccessDenied.
            if (this.License.Customer_Id != UserLogin.CurrentUser.DbUser.Customer_Id)
            {
                throw new AccessDenied();
            }
            if (!UserLogin.CurrentUser.DbUser.Admin)
            {

                throw new AccessDenied();
            }
        }

        public static List<JSONLicense> GetCustomerLicensesByUserId(Guid userid)
        {
            // Fetches the customer licenses that are not yet on this user and converts each one to
            // JSON.
            var list = LicenseContext.Current.GetCustomerLicenseNotOnUserByUserId(userid);
            List<LicenseBase.JSON.JSONLicense> res = new List<JSONLicense>();
            foreach (var license in list)
            {
                res.Add(new LicenseAction(license).GetJSONLicense());
            }
            return res;
        }

        public static List<JSONLicense> GetCustomerLicenses(Guid Customerid)
        {
            var list = LicenseContext.Current.GetLicenseByCustomerid(Customerid);
            List<LicenseBase.JSON.JSONLicense> res = new List<JSONLicense>();
            foreach (var license in list)
            {
                res.Add(new LicenseAction(license).GetJSONLicense());
            }
            return res;
        }


        public static List<LicenseBase.Db.Model.License> GetMVONordicNewLicenses(Guid latestscustomerid)
        {
            // Copies the rows from the context into a new list, so callers get a list they can
            // modify.
            var list = LicenseContext.Current.GetNewBelbeRelLicenses(latestscustomerid,OnlineBase.Models.Applications.MV);
            List<LicenseBase.Db.Model.License> res = new List<License>();
            foreach (var license in list)
            {
                res.Add(license);
            }
            return res;
        }


        public static List<LicenseBase.Db.Model.License> GetNonDemoLicenses()
        {
            // MV licenses come first and SW licenses after them, added in that order without
            // removing duplicates.
            var licenses = LicenseContext.Current.GetLicensesByApplication(OnlineBase.Models.Applications.MV);
            var swslicenses = LicenseContext.Current.GetLicensesByApplication(OnlineBase.Models.Applications.SW);
            List<License> res = new List<License>();
            foreach (var license in licenses)
            {
               res.Add(license);
            }
            foreach (var license in swslicenses)
            {
                res.Add(license);
            }
            return res;
        }

        /// <summary>
        /// Nested exceptions each pass a fixed key string to BaseException. CreateDemoExistingUser
        /// and CheckSecurity are the methods in this class that throw them.
        /// </summary>
        public class AlreadyHasLicenseForApp : OnlineBase.BaseException{
        public AlreadyHasLicenseForApp() : base("AlreadyHasLicenseForApp"){}
        }
        public class IsBlacklistedForApp : OnlineBase.BaseException{
            public IsBlacklistedForApp() : base("IsBlacklsitedForApp") { }
        }
        public class UserAlreadyExists : OnlineBase.BaseException{
            public UserAlreadyExists() : base("UserAlreadyExists") { }
        }
        public class AccessDenied : OnlineBase.BaseException
        {
            public AccessDenied() : base("AccessDenied") { }
        }
    }
}
