/*
 * Handles a POSTed, encrypted SSO user package and turns it into a signed-in user plus a 60-second
 * single-use token for the requested app. The package must list organizations and a purpose. The
 * first organization with a matching SSO_Login selects the login record, and that record's school
 * id and expiry decide the target customer and how long its licenses last. A customer is created
 * with settings and a license the first time it is seen; an existing customer has its licenses
 * extended. A user previously filed under the purpose-and-organization-group customer is moved
 * into the target customer before the user is looked up or created by external id.
 */
using OnlineBase;
using System;
using System.IO;
using System.Web;
using System.Web.Mvc;
using SharedWorkspace.Auth;
using LicenseBase.Db.Model;
using LicenseBase.Db.Action;
using OnlineBase.Models;
using Pelvilin.AltaLin;
using Newtonsoft.Json;
using Applications = OnlineBase.Models.Applications;

namespace SharedWorkspace.Controllers
{
    public class ExternalLoginSSOController : Controller
    {
        /// <summary>
        /// Only POST requests reach this action.
        /// </summary>
        [HttpPost]
        public ActionResult SSO(string appId)
        {
            ExternalLoginSSOUser userPackage = null;

            using (StreamReader streamReader = new StreamReader(this.Request.InputStream))
            {
                userPackage = JsonConvert.DeserializeObject<ExternalLoginSSOUser>(StringEncrypter.Decrypt(streamReader.ReadToEnd(), "<encryption-key>"));
            }

            // A null organization list or an empty purpose is rejected with 403 before any
            // database lookup.
            if (userPackage.Organization == null || string.IsNullOrEmpty(userPackage.Purpose))
            {
                throw new HttpException(403, "Forbidden");
            }

            SSO_Login login = null;
            // The order of the list matters, because the first organization with a login wins; an
            // empty list leaves login null and leads to "Forbidden (1)".
            foreach (string organization in userPackage.Organization)
            {
                login = SSO_LoginAction.GetSSOLogin(userPackage.Purpose, organization);
                if(login != null)
                {
                    break;
                }
            }

            // These 403 results are returned as action results, not thrown, and their messages
            // tell an unknown organization apart from an expired one.
            if(login == null)
            {
                Log.Info($"SSO Organization not found: {userPackage.Purpose}, { String.Join("|", userPackage.Organization)}, {userPackage.ExternalLoginId}");
                return new HttpExceptionNoElmah(403, "Forbidden (1)");
            }
            else if (login.ExpireDate < DateTime.UtcNow)
            {
                Log.Info($"SSO Organization expired found: {userPackage.Purpose}, { String.Join("|", userPackage.Organization)}, {login.ExpireDate}, {userPackage.ExternalLoginId}");
                return new HttpExceptionNoElmah(403, "expired (1)");
            }

            // For example, purpose "P", school id 7 and organization group "G" give customerName
            // "P.7" and customerNameTmp "P.G".
            string customerName = userPackage.Purpose + "." + login.SchoolId;
            string customerNameTmp = userPackage.Purpose + "." + userPackage.OrganizationGroup;

            Customer[] customers = CustomerAction.GetByName(customerName);
            Customer customer = customers.Length > 0 ? customers[0] : null;

            Guid? customerId = null;
            if (customer != null)
                customerId = customer.Id;
            // A new customer's five settings are stored as "1" or "0" from the package's flags.
            if (customer == null)
            {
                var customerCreated = CustomerAction.CreateCustomer(customerName, userPackage.Purpose, true);
                CustomerAction customerAction = new CustomerAction(customerCreated.Id);
                customerAction.SetSetting(SettingsType.EnableMySettings, userPackage.EnableMySettings ? "1" : "0");
                customerAction.SetSetting(SettingsType.EnableExternalLogins, userPackage.EnableExternalLogins ? "1": "0");
                customerAction.SetSetting(SettingsType.EnablePasswordChange, userPackage.EnablePasswordChange ? "1" : "0");
                customerAction.SetSetting(SettingsType.EnableExternalResources, userPackage.EnableExternalResources ? "1" : "0");
                customerAction.SetSetting(SettingsType.EnablePublicMaps, userPackage.EnablePublicMaps ? "1" : "0");
                customerId = customerCreated.Id;

                ApplicationAction appAction = new ApplicationAction(Applications.AlwaysOn_oldlosen);
                var l = LicenseAction.CreateLicense(Guid.NewGuid().ToString(), (int)Applications.AlwaysOn_oldlosen,
                    10000, DateTime.UtcNow.AddYears(10), customerId.Value);
                // The inactivity property is set only for a positive day count, so zero or
                // negative values leave the license without it.
                if (userPackage.DeleteOnInactivityDays > 0)
                {
                    new LicenseAction(l.Id).SetProperty(MultiPropertyType.DeleteOnInactivityDays, userPackage.DeleteOnInactivityDays);
                }

                // The created customer is read back by name; customerId already holds its id for
                // the user creation below.
                customers = CustomerAction.GetByName(customerName);
                customer = customers.Length > 0 ? customers[0] : null;
            }
            else
            {
                // Licenses are only ever lengthened here: a license ending before the login's
                // expiry is moved to that expiry, and a later one is left as it is.
                CustomerAction action = new CustomerAction(customer);
                foreach (License lic in action.GetLicenses())
                {
                    if (lic.ExpireDate < login.ExpireDate)
                    {
                        LicenseAction licenseAction = new LicenseAction(lic);
                        licenseAction.SetExpireDate(login.ExpireDate);
                    }
                }
            }

            // A user found under the old key, such as "P.G/ext1", is moved only when customer
            // "P.G" exists and differs from the target. It loses all of its licenses and then
            // receives the target customer's available licenses.
            DbUser user = UserAction.GetUserByExternalId(customerNameTmp + "/" + userPackage.ExternalLoginId);
            if(user != null)
            {
                Customer[] customersTmp = CustomerAction.GetByName(customerNameTmp);
                Customer customerTmp = customersTmp.Length > 0 ? customersTmp[0] : null;
                if (customerTmp != null && customerTmp != customer)
                {
                    UserAction userActionTmp = new UserAction(user);
                    userActionTmp.DeleteAllUserLicenses();
                    userActionTmp.MoveUser(customer.Id);

                    CustomerAction customerAction = new CustomerAction(customer);

                    var licenses = LicenseAction.GetAvailableCustomerLicensesNoDuplicate(customer.Id);
                    foreach (var l in licenses)
                    {
                        userActionTmp.AddLicense(l.Id);
                    }
                }
            }

            // For example, "P.7/ext1"; this key identifies the user from now on.
            string externalId = customerName + "/" + userPackage.ExternalLoginId;

            DbUser dbUser = UserAction.GetUserByExternalId(externalId);

            if (dbUser == null)
            {
                // customerId holds a value on both paths, either the existing customer's id or the
                // newly created one.
                dbUser = UserAction.CreateSSOUser(externalId, userPackage.Email, userPackage.Username, false, customerId.Value,
                    userPackage.DefaultLanguage);
                // Licenses are added only at creation; an existing user keeps the licenses it
                // already has.
                var licenses = LicenseAction.GetAvailableCustomerLicensesNoDuplicate(customerId.Value);
                foreach (var l in licenses)
                {
                    UserAction userAction = new UserAction(dbUser);
                    userAction.AddLicense(l.Id);
                }
            }

            // The login is recorded before the 60-second token bound to appId is issued.
            UserLogin.UserSuccessLogin(dbUser.Email, dbUser);

            return Content(Pelvilin.AltaLin.Auth.CreateSingleUseToken(dbUser.Id.ToString(), DateTime.UtcNow.AddSeconds(60), appId));
        }
    }
}
