/*
 * Builds and sends account emails for a single user, looked up by address through UserAction,
 * using Postal views and hard-coded sample values. The top three methods call the individual mail
 * senders in sequence with placeholder arguments. MVODemoCreation and MVODemoConversion each set
 * the user's language, fill a Postal email from MVOEmails resources, send it, and log it. If a
 * send fails, the error is reported to Elmah and rethrown.
 */
using System;
using System.Collections.Generic;
using System.Web;
using OnlineBase;
using OnlineBase.Resources.Language;

namespace LicenseBase.Db.Action
{
    public partial class MailAction
    {
        /// <summary>
        /// Only the account-disabled and expiring-in-five-days mails are sent, both to the
        /// looked-up user with the literal "BuyUrl" as the purchase link.
        /// </summary>
        public static void SendAllMails(string recipient)
        {
            var user = UserAction.Get(recipient);
            var user2 = new Db.Model.DbUser();
            user2.Email = "sharer@mail.example";
            user2.Name = "Jane Sample";
            List<Guid> guids = new List<Guid>();
            guids.Add(user.Id);

            SendAccountDisabledMail(user, "BuyUrl");
            SendExpireInFiveDaysMail(user, "BuyUrl");
            
            
        }

        /// <summary>
        /// The first mail goes to the looked-up user's address with a fixed sample sharer. The next
        /// two use the looked-up user as both recipient and sharer.
        /// </summary>
        public static void SendMVOMail(string recipient)
        {
            var shareddtreted = UserAction.Get(recipient);
            var sharer = new Db.Model.DbUser { Email = "sharer@mail.example", Name = "Jane Sample"};
            var emails = new List<string> {shareddtreted.Email};
            SendCollaboratorFileNewAccount(shareddtreted.Email, "TestItemurl", "Testpasswordurl", "Testitemname", sharer, OnlineBase.Models.Applications.Mvototal, null);
            // Thread.Sleep blocks the calling thread for one second after each send, spacing the
            // three mails apart.
            System.Threading.Thread.Sleep(1000);

            SendCollaboratorFileActiveUser(shareddtreted, "TestMy message", "TestLinksss", "TestItemname", shareddtreted, OnlineBase.Models.Applications.Mvobasic);            
            System.Threading.Thread.Sleep(1000);
            SendCollaboratorFolderActiveUser(shareddtreted, "TestMy message", "TestLinksss", "TestItemname", shareddtreted, OnlineBase.Models.Applications.Mvobasic);
            System.Threading.Thread.Sleep(1000);
        }


        public static void TestToolsMails(string email, string language)
        {
            var user = UserAction.Get(email);

            // A null or empty language leaves the stored user.Language in effect for every mail
            // below.
            if (!string.IsNullOrEmpty(language))
            {
                user.Language = language;
            }

            var activationUrl = "http://mvotest.example/account/SetPassword?guid=9d8e440a-dab6-47eb-bb34-95f62abd7a98 ";
            // Each product's creation mail is sent twice, once with an activation link and once
            // with null, so both forms of the view get rendered.
            MVODemoCreation(user, DateTime.Now, activationUrl);
            MVODemoCreation(user, DateTime.Now, null);
            MVODemoConversion(user, DateTime.Now);

            ALTALIXDemoCreation(user, DateTime.Now, activationUrl);
            ALTALIXDemoCreation(user, DateTime.Now, null);
            ALTALIXDemoConversion(user, DateTime.Now);
        }


        public static void MVODemoCreation(Model.DbUser user, DateTime expirationdate, string activationurl)
        {
            try
            {
                // The language is set before the subject and date format are read from MVOEmails,
                // so that the order of these steps matters.
                SetLanguage(user.Language);

                // Postal renders the named view. The dynamic properties set below become the
                // values that view reads.
                dynamic email = new Postal.Email("MVO\\MVODemoCreation");
                email.Subject = MVOEmails.DemoCreate_Subject;
                email.From = FromMvoEmail;
                email.To = user.Email;
                email.expiredate = expirationdate.ToString(MVOEmails.DateString);
                email.activationlink = activationurl;

                email.Send();

                Log.Info("SendMail ActivationAfterDemoIsCreated to " + email.To);
            }
            catch (Exception e)
            {

                // FromCurrentContext depends on an HTTP context. Rethrowing keeps the failure
                // visible to callers after it is logged.
                Elmah.ErrorSignal.FromCurrentContext().Raise(e);
                throw;
            }
        }

        /// <summary>
        /// Works like MVODemoCreation, but uses the conversion view and welcome subject and has no
        /// activation link.
        /// </summary>
        public static void MVODemoConversion(Model.DbUser user, DateTime expirationdate)
        {
            try
            {
                SetLanguage(user.Language);

                dynamic email = new Postal.Email("MVO\\MVODemoConversion");
                email.Subject = MVOEmails.WelcomeCustomer_Title;
                email.From = FromMvoEmail;
                email.To = user.Email;
                email.expiredate = expirationdate.ToString(MVOEmails.DateString);            

                email.Send();

                Log.Info("SendMail ActivationAfterDemoIsCreated to " + email.To);
            }
            catch (Exception e)
            {

                Elmah.ErrorSignal.FromCurrentContext().Raise(e);
                throw;
            }
        }
    }
}
