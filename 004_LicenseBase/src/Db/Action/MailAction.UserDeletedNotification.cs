/*
 * Sends the account-deleted email, setting the language first and then picking the template,
 * subject and sender by application, before sending through Postal. Any failure is reported to
 * Elmah and then rethrown.
 */
using Postal;
using System;

namespace LicenseBase.Db.Action
{
    public partial class MailAction
    {

        public static void SendUserDeletedNotification(String emailaddress, string name, string customername, String language, OnlineBase.Models.Applications app = OnlineBase.Models.Applications.SmallWhiteSpace)
        {
            try
            {
                SetLanguage(language);

                dynamic email;

                // The default SmallWhiteSpace and Undefine share the first template, and every
                // other application value gets the MVO template, subject and sender.
                if (app == OnlineBase.Models.Applications.SmallWhiteSpace || app == OnlineBase.Models.Applications.Undefine)
                {
                    email = new Email(Templates.UserDeletedNotification.ToString());
                    email.Subject = OnlineBase.Resources.Language.Emails.User_Deleted_Title;
                    email.From = FromALTALIXEmail;
                }
                else
                {
                    email = new Email(Templates.MVOUserDeletedNotification.ToString());
                    email.Subject = OnlineBase.Resources.Language.MVOEmails.User_Deleted_Title;
                    email.From = FromMvoEmail;
                }

                email.To = emailaddress;
                email.customername = customername;
                email.name = name;

                OnlineBase.Log.Info("SendMail UserDeletedNotification to " + email.To);
                email.Send();
            }
            catch (Exception exception)
            {
                Elmah.ErrorSignal.FromCurrentContext().Raise(exception);
                // The bare throw keeps the original stack trace, so callers still see the failure
                // after Elmah records it.
                throw;
            }
        }
    }
}
