/*
 * Sends templated Postal emails: demo notices to one user, and file or folder share notices to a
 * list of addresses. The demo methods set the user's language, fill the dynamic Email, send it and
 * log. On failure they report to Elmah and rethrow. The collaborator methods read the sender once
 * from the current login, then look up each recipient and adjust the path by customer purpose.
 * Active users go to the ActiveUser helpers, and inactive users go to the NewAccount helpers with
 * a link built from a password-reset id.
 */
using Elmah;
using LicenseBase.Db.Model;
using OnlineBase;
using OnlineBase.Models;
using OnlineBase.Resources.Language;
using Postal;
using ALTALIXBase;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Security;

namespace LicenseBase.Db.Action
{
    public partial class MailAction
    {
        /// <summary>
        /// Sends an email to the user when a new demo was created from ALTALIX.
        /// </summary>
        /// <param name="user">DbUser containing demo user information</param>
        public static void ALTALIXDemoCreation(DbUser user, DateTime expirationdate, string activationurl)
        {
            try
            {
                // This runs before the subject is read from the Emails resources, so any language
                // switch it makes applies to that text.
                SetLanguage(user.Language);
                // Properties set on this dynamic Postal Email after construction are handed to the
                // named view when it renders.
                dynamic email = new Email("ALTALIX\\ALTALIXDemoCreation");
                email.Subject = Emails.DemoCreate_Subject;
                email.From = FromALTALIXEmail;
                email.To = user.Email;
                // The date is turned into text with MVOEmails.DateString here, so the view
                // receives a string rather than a DateTime.
                email.expiredate = expirationdate.ToString(MVOEmails.DateString);
                email.activationlink = activationurl;

                email.Send();
                Log.Info("SendMail ActivationAfterDemoIsCreated to " + email.To);
            }
            catch (Exception ex)
            {
                // The exception is recorded through Elmah, then rethrown with its stack intact so
                // the caller still sees the failure.
                ErrorSignal.FromCurrentContext().Raise(ex);
                throw;
            }
        }

        /// <summary>
        /// This follows the creation mail but uses a different template and subject, and passes no
        /// activation link.
        /// </summary>
        public static void ALTALIXDemoConversion(DbUser user, DateTime expirationdate)
        {
            try
            {
                SetLanguage(user.Language);
                dynamic email = new Email("ALTALIX\\ALTALIXDemoConversion");
                email.Subject = Emails.DemoConvert_Subject;
                email.From = FromALTALIXEmail;
                email.To = user.Email;
                email.expiredate = expirationdate.ToString(MVOEmails.DateString);

                email.Send();
                Log.Info("SendMail ActivationAfterDemoIsCreated to " + email.To);
            }
            catch (Exception ex)
            {
                ErrorSignal.FromCurrentContext().Raise(ex);
                throw;
            }
        }

        /// <summary>
        /// Sends an email to each provided e-mail address for a file with a link to the file
        /// </summary>
        /// <param name="recipients">the e-mail addresses that are to receive the message</param>
        public static void SendCollaboratorFile(List<string> recipients, string message, string itemname, string path=null, Guid? itemid=null, string language=null, Applications app=Applications.MVO)
        {
            // This is read before the loop and outside any try, so an exception here escapes
            // before any recipient is handled.
            var sender = UserLogin.CurrentUser.DbUser;  
            
            foreach (var rec in recipients)
            {
                // Each recipient has its own try, so a failing lookup or send is caught and the
                // loop moves to the next address.
                try
                {
                    var user = UserAction.Get(rec);                   
                    var userPath = path;
                    // A recipient whose customer has Purpose "belberel" gets "?belberel=true"
                    // appended, so this assumes path has no query string yet; a null path gives
                    // just the query.
                    if (new CustomerAction(user.Customer_Id).Customer.Purpose == "belberel")
                    {
                        userPath = path + "?belberel=true";
                    }

                   if (user.Active) SendCollaboratorFileActiveUser(user, message, userPath, itemname, sender, app);
                   else
                   {
                    // A null reset id makes Value throw, and the catch below then skips this
                    // recipient.
                    Guid resetGuid = new UserAction(user).GetPasswordResetId().Value;
                    string url = null;
                    // For Orderportal or the value -2, the link points at the item's map page and
                    // needs itemid; a null itemid throws and skips the recipient.
                    if (app == Applications.Orderportal || (int)app == -2) url = ALTALIXSettings.MVOHardcodedRootUrl + "map/" + itemid.Value + "?guid=" + resetGuid;
                    else url = Settings.GetSiteRoot() + "/account/ResetPassword?guid=" + resetGuid;

                    // Unlike the active-user call, this passes the bare address and puts the
                    // message last.
                    SendCollaboratorFileNewAccount(user.Email, userPath, url, itemname, sender, app, message);
                   }
                }
                catch (Exception)
                {

                }
            }
        }

        /// <summary>
        /// This matches SendCollaboratorFile except for the purpose suffix and the Orderportal link
        /// target.
        /// </summary>
        public static void SendCollaboratorFolder(List<string> recipients, string message, string itemname, string path = null, 
            Guid? itemid = null, string language = null, Applications app = Applications.MVO)
        {
            var sender = UserLogin.CurrentUser.DbUser;

            foreach (var rec in recipients)
            {
                try
                {
                    var user = UserAction.Get(rec);

                    var userPath = path;
                    if (new CustomerAction(user.Customer_Id).Customer.Purpose == "belberel")
                    {
                        // The text is joined with no separator, so a path of "a/" becomes
                        // "a/mv-nordic".
                        userPath = path +  "mv-nordic";
                    }

                    if (user.Active) SendCollaboratorFolderActiveUser(user, message, userPath, itemname, sender, app);
                    else
                    {
                        Guid resetGuid = new UserAction(user).GetPasswordResetId().Value;
                        string url = null;
                        // This Orderportal link leads to account/SetPassword and does not use
                        // itemid.
                        if (app == Applications.Orderportal || (int)app == -2) url = ALTALIXSettings.MVOHardcodedRootUrl + "account/SetPassword?guid=" + resetGuid;
                        else url = Settings.GetSiteRoot() + "/account/ResetPassword?guid=" + resetGuid;

                        SendCollaboratorFolderNewAccount(user.Email, userPath, url, itemname, sender, app, message);
                    }
                }
                catch (Exception)
                {

                }
            }
        }

    }
}
