/*
 * Creates and updates customer accounts and licenses from a tools model, sends welcome mails, and
 * builds migration models. HandleCreateFromTools fills in a license key if one is missing, checks
 * the email domain, and calls CheckEmails to find an existing user. If it finds one, it reuses or
 * creates a license on that user's customer and adds the missing second user. Otherwise
 * CreateAccount creates the customer, license and users from scratch. SendWelcomeMail picks the
 * link and template from the license's application. GetToolsMigrationModel merges a license list
 * into one model per customer, each holding its products and contacts.
 */
using CleverbridgeXMLHandler.Models;
using LicenseBase.Db;
using LicenseBase.Db.Model;
using LicenseBase.JSON;
using LicenseBase.Models;
using OnlineBase;
using OnlineBase.Models;
using ALTALIXBase;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Transactions;

namespace LicenseBase.Db.Action
{
    public class ToolsAction
    {
        public static Guid HandleCreateFromTools(CreateAccountModel model)
        {
            if (model.LicenseKey == null || model.LicenseKey.Length == 0)
            {
                // An empty or null key is replaced by one generated from the application id and
                // the count.
                model.LicenseKey = MWLicense.GenerateLicense((int)model.Application, (int)model.Count);
            }

            if (model.Domain != null)
            {
                if (!(CustomerAction.EmailDomainAvailable(model.Domain)))
                {
                    throw new KnownException("Email domain (" + model.Domain + ") not available");
                }
            }
            // CheckEmails can swap the two users in the model, so the User2 fields may hold the
            // first user's data from this point on.
            var existingUser = CheckEmails(model);


            LicenseBase.JSON.JSONLicense license = null;
            if (existingUser != null)
            {
                // Rejects a second license of the same kind for the customer.
                // AlreadyHasApplication returns false for applications other than WA, MVOA, -1 and
                // -2, so those get no duplicate check.
                if (AlreadyHasApplication(existingUser.Customer_Id, model.Application))
                {
                    throw new KnownException("The specified users already have a license for the application");
                }
                // WA and -1 reuse the customer's WAWA license, and MVOA and -2 reuse its MVO demo
                // license. For any other application, or when nothing is found, license stays null
                // and a new one is created below.
                if (model.Application == Applications.WA || (int)model.Application == -1)
                {
                    license = new CustomerAction(existingUser.Customer_Id).GetLicense(Applications.WAWA);
                }
                else if (model.Application == Applications.MVOA || (int)model.Application == -2)
                {
                    license = new CustomerAction(existingUser.Customer_Id).GetMVODemoLicense();
                }
                if (license == null)
                {
                    license = LicenseAction.CreateLicense(model.LicenseKey, (int)model.Application, (int)model.Count, model.ExpireDate, existingUser.Customer_Id, true);
                }
                else
                {
                    // An existing license is updated in place from the model, so its id is
                    // returned unchanged.
                    new LicenseAction(license.Id).UpdateFromTools(model);
                }
                new CustomerAction(existingUser.Customer_Id).EnableFiles();
                SendWelcomeMail(existingUser.Id, license.Id, model.SalesEmail);

                var existingUser2 = UserAction.Get(model.User2Email);
                // This creates the account that is still missing. After the swap in CheckEmails,
                // this is the first user's email, which now sits in User2Email. It is created on
                // the existing user's customer.
                if (model.User2Email != null && existingUser2 == null)
                {
                    existingUser2 = UserAction.Get(UserAction.CreateUser(model.User2Email, Guid.NewGuid().ToString(), model.User2Name, true, existingUser.Customer_Id, true, true, model.Language.ToString()).UserId);
                }

                if (existingUser2 != null)
                {
                    SendWelcomeMail(existingUser2.Id, license.Id, model.SalesEmail);
                }

                if (model.Domain != null)
                {
                    new CustomerAction(existingUser.Customer_Id).AddEmailDomain(model.Domain, model.Application);
                }

                return license.Id;

            }
            else
            {
                return CreateAccount(model);
            }
        }

        private static bool AlreadyHasApplication(Guid customerid, Applications application)
        {
            var ca = new CustomerAction(customerid);
            JSONLicense license;

            // For MVOA or -2, an existing MVOA license counts as a duplicate. For -2 only, an
            // office-purchased WAMVOA license also counts. The WA branch below follows the same
            // rule with WA and WAWA.
            if (application == Applications.MVOA || (int)application == -2)
            {
                license = ca.GetLicense(Applications.MVOA);
                if (license != null)
                {
                    return true;
                }
                if ((int)application == -2)
                {
                    license = ca.GetLicense(Applications.WAMVOA);
                    if (license != null && license.OfficePurchase)
                    {
                        return true;
                    }
                }
            }
            else if (application == Applications.WA || (int)application == -1)
            {
                license = ca.GetLicense(Applications.WA);
                if (license != null)
                {
                    return true;
                }
                if ((int)application == -1)
                {
                    license = ca.GetLicense(Applications.WAWA);
                    if (license != null && license.OfficePurchase)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        public static void ResendEmail(Guid licenseid)
        {
            var licenseAction = new LicenseAction(licenseid);
            var admins = licenseAction.GetAdmins();

            // Throws a plain Exception rather than KnownException when the license has no admins.
            if (admins.Count() < 1)
            {
                throw new Exception("No admins found on license");
            }

            foreach (var admin in admins)
            {
                // No sales email is passed, so SendWelcomeMail uses its null default.
                SendWelcomeMail(admin.Id, licenseid);
            }


        }

        public static void ResendEmail(SendMailModel model)
        {
            // An active customer gets the normal welcome mail through the license for the
            // requested application. An inactive customer instead gets the post-purchase mail with
            // an ActivateCB link carrying the customer id.
            if (new CustomerAction(model.CustomerId).Customer.Active)
            {
                ResendEmail(new CustomerAction(model.CustomerId).GetLicense(model.Application).Id);
            }
            else
            {
                string url = ALTALIXBase.ALTALIXSettings.MVOHardcodedRootUrl + "account/ActivateCB?customerid=" + model.CustomerId;
                MailAction.SendWelcomeCreateAfterCBPurchase(model.Email, model.Name, url, model.Application, model.Language);
            }
        }

        public static void HandleUpdateFromTools(CreateAccountModel model)
        {
            // License_Id.Value throws if the model has no license id. A license id that is not
            // found gives a KnownException instead.
            LicenseAction la = new LicenseAction(model.License_Id.Value);
            if (la.License == null)
            {
                throw new KnownException("License not found on ALTALIX");
            }
            la.UpdateFromTools(model);
        }

        /// <summary>
        /// Only active users get a password link. Inactive users get a null link. MVOA and -2 get
        /// the MVO SetPassword link, while all others get the ALTALIX ResetPassword link.
        /// </summary>
        private static void SendWelcomeMail(Guid userId, Guid licenseid, string salesemail = null)
        {
            LicenseAction licenseAction = new LicenseAction(licenseid);
            UserAction user = new UserAction(userId);

            var application = (Applications)licenseAction.License.ApplicationId;
            string link = null;
            if (user.User.Active)
            {
                // Each call creates a new password reset entry, so every resend produces a fresh
                // guid.
                var passwordGuid = user.CreatePasswordReset();
                if (application == Applications.MVOA || (int)application == -2)
                {
                    link = ALTALIXSettings.MVOHardcodedRootUrl + "account/SetPassword?guid=" + passwordGuid;
                }
                else
                {
                    link = ALTALIXSettings.ALTALIXHardcodedRootUrl + "account/ResetPassword?guid=" + passwordGuid;
                }
            }

            // Only -2 and -1 select the demo-creation templates, and those pass the license's
            // expire date. MVOA and all other applications use the tools welcome template.
            if ((int)application == -2)
            {
                MailAction.MVODemoCreation(user.User, (DateTime)licenseAction.License.ExpireDate, link);
            }
            else if ((int)application == -1)
            {
                MailAction.ALTALIXDemoCreation(user.User, (DateTime)licenseAction.License.ExpireDate, link);
            }
            else
            {
                MailAction.SendWelcomeThroughToolsMail(user.User, link, salesemail, application);
            }
        }

        /// <summary>
        /// Creates the customer, then the license on it, then the first user and its welcome mail,
        /// then the optional second user and its mail, and finally the optional email domain. The
        /// customer's id links each step.
        /// </summary>
        private static Guid CreateAccount(CreateAccountModel model)
        {
            var customer = CustomerAction.CreateCustomer(model.CompanyName, model.Purpose.ToString(), true, null);

            LicenseBase.JSON.JSONLicense lic =
                LicenseAction.CreateLicense(model.LicenseKey, (int)model.Application, (int)model.Count, model.ExpireDate, customer.Id, true);

            var user1 = UserAction.CreateUser(model.User1Email, Guid.NewGuid().ToString(), model.User1Name, true, customer.Id, true, true, model.Language.ToString());
            SendWelcomeMail(user1.UserId, lic.Id, model.SalesEmail);

            if (model.User2Email != null)
            {
                var user2 = UserAction.CreateUser(model.User2Email, Guid.NewGuid().ToString(), model.User2Name, true, customer.Id, true, true, model.Language.ToString());
                SendWelcomeMail(user2.UserId, lic.Id, model.SalesEmail);
            }

            if (model.Domain != null)
            {
                new CustomerAction(customer.Id).AddEmailDomain(model.Domain, model.Application);
            }

            return lic.Id;
        }

        private static DbUser CheckEmails(CreateAccountModel model)
        {
            if (model.User1Email == null)
            {
                throw new KnownException("Admin1 must have an email");
            }

            // A null result means no local account exists for the email.
            var existingUser = UserAction.Get(model.User1Email);

            // An email used as an external login is rejected only when no local account has it.
            if (LicenseContext.Current.IsEmailUsedAsExternalLogin(model.User1Email) && existingUser == null)
            {
                throw new KnownException(model.User1Email + " is used as external login by another user");
            }

            try
            {
                // FormatException from the email check is rethrown as KnownException, the type
                // this class uses for user-facing errors.
                UserAction.CheckEmail(model.User1Email);
            }
            catch (FormatException ex)
            {
                throw new KnownException(ex.Message);
            }

            if (model.User2Email != null)
            {
                var existingUser2 = UserAction.Get(model.User2Email);

                if (LicenseContext.Current.IsEmailUsedAsExternalLogin(model.User2Email) && existingUser2 == null)
                {
                    throw new KnownException(model.User2Email + " is used as external login by another user");
                }
                // Both emails must belong to the same customer when both already exist. Otherwise
                // the license could not be attached to a single customer.
                if (existingUser2 != null && existingUser != null && existingUser2.Customer_Id != existingUser.Customer_Id)
                {
                    throw new KnownException("Both users exists on different customers");
                }

                if (LicenseContext.Current.IsEmailUsedAsExternalLogin(model.User1Email) && existingUser == null)
                {
                    throw new KnownException(model.User1Email + " is used as external login by another user");
                }

                try
                {
                    UserAction.CheckEmail(model.User2Email);
                } catch (FormatException ex)
                {
                    throw new KnownException(ex.Message);
                }

                // When only the second email has an account, that user becomes the existing user.
                // The first user's email and name move into the User2 fields so the caller creates
                // that account. User1Email and User1Name keep their values.
                if (existingUser == null && existingUser2 != null)
                {
                    existingUser = existingUser2;
                    model.User2Email = model.User1Email;
                    model.User2Name = model.User1Name;
                }

            }

            return existingUser;
        }

        public static List<ToolsCustomerMigrationModel> GetUpdatedBelbeRel(Guid latestscustomerid)
        {
            var licenses = LicenseAction.GetMVONordicNewLicenses(latestscustomerid);

            return GetToolsMigrationModel(licenses);
        }

        public static List<ToolsCustomerMigrationModel> GetFirstTimeImportModel()
        {
            var licenses = LicenseAction.GetNonDemoLicenses();

            return GetToolsMigrationModel(licenses);
        }

        /// <summary>
        /// Builds one product per license and groups products under their customer. The dictionary
        /// loads each customer and its email domain only once, no matter how many licenses it has.
        /// The result follows the dictionary's value order.
        /// </summary>
        public static List<ToolsCustomerMigrationModel> GetToolsMigrationModel(List<License> Licenses)
        {
            Dictionary<Guid, ToolsCustomerMigrationModel> customers = new Dictionary<Guid, ToolsCustomerMigrationModel>();

            foreach (var license in Licenses)
            {
                ToolsProductMigrationModel product = new ToolsProductMigrationModel
                {
                    Cleverbridge = !license.OfficePurchase,
                    LicenseCount = license.Count,
                    LicenseDeactivationDate = license.ExpireDate,
                    Product = license.ApplicationId == 10 ? 1 : 4,
                    License_Id = license.Id
                };

                ToolsCustomerMigrationModel customer;
                if (customers.ContainsKey(license.Customer_Id))
                {
                    customer = customers[license.Customer_Id];
                }
                else
                {
                    var origCustomer = CustomerAction.Get(license.Customer_Id);

                    customer = new ToolsCustomerMigrationModel
                    {
                        Id = origCustomer.Id,
                        Name = origCustomer.Name,
                        Purpose = origCustomer.Purpose,
                        CreateDate = origCustomer.CreateDate
                    };

                    var emaildomain = LicenseContext.Current.GetEmailDomainByCustomer(origCustomer.Id);

                    if (emaildomain != null)
                    {
                        customer.EmailDomain = emaildomain.Domain;
                    }

                    customers.Add(origCustomer.Id, customer);
                }

                // Licenses not bought through an office purchase take their first contact and the
                // customer's country from the Cleverbridge billing contact. If no purchase is
                // found, the product is reclassified as non-Cleverbridge so that the admins are
                // used instead.
                if (!license.OfficePurchase)
                {
                    var cbpurchase = CleverbridgeActionNew.GetPurchaseByLicense(license.Id);

                    if (cbpurchase != null)
                    {
                        product.Contact1Email = cbpurchase.BillingContact.Email;
                        product.Contact1Name = cbpurchase.BillingContact.Firstname;
                        customer.Country_Id = cbpurchase.BillingContact.CountryId;
                    }
                    else
                    {
                        product.Cleverbridge = false;
                    }
                }

                // The first two admins, in the order GetAdmins returns them, become contacts 1 and
                // 2. Missing admins leave those contact fields unset.
                if (!product.Cleverbridge)
                {
                    var admins = new List<DbUser>(new CustomerAction(license.Customer_Id).GetAdmins());
                    if (admins.Count > 0)
                    {
                        product.Contact1Email = admins[0].Email;
                        product.Contact1Name = admins[0].Name;

                    }
                    if (admins.Count > 1)
                    {
                        product.Contact2Email = admins[1].Email;
                        product.Contact2Name = admins[1].Name;
                    }
                }

                // The product's domain comes from CustomerAction.GetEmailDomain, while the
                // customer's EmailDomain comes from LicenseContext.GetEmailDomainByCustomer.
                product.EmailDomain = new CustomerAction(customer.Id).GetEmailDomain();

                customer.Products.Add(product);
            }

            return new List<ToolsCustomerMigrationModel>(customers.Values);
        }

    }
}
