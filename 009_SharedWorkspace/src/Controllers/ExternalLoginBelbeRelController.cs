/*
 * Decrypts a JSON user package posted in the request body, signs that user in under a customer
 * derived from the package's domain, and answers with a single-use token for the requested app.
 * AuthorizeMVLogin drives the flow: MVLogin calls GetOrCreateCustomer first and then
 * GetOrCreateUser, because the user lookup key is built from the customer's name. A customer
 * created on first contact gets a license that later users of that customer receive when they are
 * created. Every failure, whether from decryption, parsing or a missing customer or user, ends in
 * the same 404 response.
 */
using SharedWorkspace.Auth;
using OnlineBase;
using System;
using System.IO;
using System.Threading;
using System.Web;
using System.Web.Http;
using System.Web.Mvc;
using OnlineBase.Models;
using LicenseBase.Db.Model;
using LicenseBase.Db.Action;
using Pelvilin.AltaLin;
using Newtonsoft.Json;
using Applications = OnlineBase.Models.Applications;

namespace SharedWorkspace.Controllers
{
    /// <summary>
    /// Json.NET fills these fields from the decrypted body; this controller reads only uid, domain
    /// and givenName.
    /// </summary>
    public class MVUser
    { 
        public string telephoneNumber;
        public string domain;
        public string street;
        public string uid;
        public string mobile;
        public string st;
        public string sex;
        public string l;
        public string loginExpirationDate;
        public string note;
        public string passwd;
        public string birthday;
        public string loginAllowed;
        public string primaryGroup;
        public string postalCode;
        public string mail;
        public string givenName;
        public string sn;
    }

    public class ExternalLoginBelbeRelController : Controller
    {
        /// <summary>
        /// Both arguments are ignored and the answer is always "ok".
        /// </summary>
        public ActionResult Authorize(string appId, string returnUrl)
        {
            return Content("ok");
        }

        public ActionResult AuthorizeMVLogin(string appId)
        {
            try
            {
                MVUser userPackage = null;

                // The whole body is read as one string, decrypted with StringEncrypter, and only
                // then parsed as JSON.
                using (StreamReader streamReader = new StreamReader(this.Request.InputStream))
                {
                    userPackage =
                        JsonConvert.DeserializeObject<MVUser>(Auth.StringEncrypter.Decrypt(streamReader.ReadToEnd(),
                            "<encryption-key>"));
                }

                string user = "";
                // A package that parses to null or has no uid skips the login and reaches the 404
                // at the end of the method.
                if (userPackage != null && userPackage.uid != null)
                {
                    if (!MVLogin(userPackage, ref user))
                    {
                        // This exception is caught just below, so the caller gets the final 404
                        // with the same message.
                        throw new HttpException(404, "Not allowed");
                    }

                    // The token carries the user id as a string, is bound to appId, and expires 60
                    // seconds after creation.
                    return Content(Pelvilin.AltaLin.Auth.CreateSingleUseToken(user, DateTime.UtcNow.AddSeconds(60), appId));
                }
            }
            catch (Exception e)
            {
                // ignore
            }

            throw new HttpException(404, "Not allowed");
        }

        private bool MVLogin(MVUser mvUser, ref string userId)
        {
            // userId is cleared first, so it is empty on every false return and set only after the
            // login has been recorded.
            userId = "";

            Customer customer = GetOrCreateCustomer(mvUser);
            if (customer == null)
            {
                OnlineBase.Log.Error("BelbeRel customer not created: " + mvUser.domain + ", " + mvUser.uid);
                return false;
            }

            DbUser user = GetOrCreateUser(customer, mvUser);
            if (user == null)
            {
                OnlineBase.Log.Error("BelbeRel user not created: " + mvUser.domain + ", " + mvUser.uid);
                return false;
            }

            UserLogin.UserSuccessLogin(user.Email, user);
            userId = user.Id.ToString();
            return true;
        }

        private Customer GetOrCreateCustomer(MVUser mvUser)
        {
            // For example, domain "d1" gives "BelbeRel.d1"; a null domain gives "BelbeRel."
            // because string concatenation treats null as empty.
            string customerName = "BelbeRel." + mvUser.domain;

            Customer[] customers = CustomerAction.GetByName(customerName);
            // When several customers share the name, only the first one returned is used.
            Customer customer = customers.Length > 0 ? customers[0] : null;

            Guid? customerId = null;
            if (customer != null)
                customerId = customer.Id;
            // On the creation path the customer is read back by name, so the caller gets the same
            // kind of object as on the lookup path; if that lookup finds nothing, null is returned
            // and MVLogin fails.
            if (customer == null)
            {
                var customerCreated = CustomerAction.CreateCustomer(customerName, Purpose.BelbeRel.ToString(), true);
                OnlineBase.Log.Info("BelbeRel customer created: " + customerName);
                customerId = customerCreated.Id;

                new ApplicationAction(Applications.AlwaysOn_oldlosen);
                LicenseAction.CreateLicense(Guid.NewGuid().ToString(), (int) Applications.AlwaysOn_oldlosen,
                    10000, DateTime.UtcNow.AddYears(10), customerId.Value);

                customers = CustomerAction.GetByName(customerName);
                customer = customers.Length > 0 ? customers[0] : null;
            }

            return customer;
        }

        private DbUser GetOrCreateUser(Customer customer, MVUser mvUser)
        {
            string sn = mvUser.uid;
            // The uid is cut at its first '@': "u1@d" becomes "u1", and a uid that starts with '@'
            // becomes empty.
            if (sn.IndexOf('@') > -1)
            {
                sn = sn.Substring(0, sn.IndexOf('@'));
            }

            // For example, customer "BelbeRel.d1" and uid "u1@d" give "BelbeRel.d1/u1", so uids
            // that differ only after '@' map to the same user.
            string externalId = customer.Name + "/" + (sn);

            DbUser user = UserAction.GetUserByExternalId(externalId);

            // Licenses are attached only when the user is created; an existing user gets no new
            // licenses here.
            if (user == null)
            {
                // The current thread's culture name is passed as the new user's last argument.
                user = UserAction.CreateMVUser(externalId, mvUser.givenName, false, customer.Id,
                    Thread .CurrentThread.CurrentCulture.ToString());
                var licenses = LicenseAction.GetAvailableCustomerLicensesNoDuplicate(customer.Id);
                foreach (var l in licenses)
                {
                    UserAction userAction = new UserAction(user);
                    userAction.AddLicense(l.Id);
                }
            }

            return user;
        }
    }
}
