/*
 * Builds and sends Postal template emails: a notice in the user's language that their public map
 * was deleted, and an error report to a given address. The deleted-map mail first switches the
 * thread's culture to the user's language, so the resource subject and the template render in it.
 * Both methods report any failure to Elmah for the current request and then rethrow it.
 */
using Elmah;
using Postal;
using System;
using System.Dynamic;
using System.Web;
using LicenseBase.Db.Model;
using OnlineBase;
using System.Net.Mail;

namespace LicenseBase.Db.Action
{
    public partial class MailAction
    {
        #region MVO Mails
        public static void SendPublicMapDeletedMail(DbUser user, string message, string maptitle)
        {
            try
            {
                // This must come before the subject lookup below, which reads the resource in the
                // thread's UI culture.
                SetLanguage(user.Language);

                dynamic email = new Email(Templates.PublicMapsMapDeleted.ToString());
                email.Subject = OnlineBase.Resources.Language.Emails.PublicMapDeleted_Subject;
                email.From = FromMvoEmail;
                email.name = user.Name;
                // A null or empty message is left unset on the email rather than assigned.
                if (!string.IsNullOrEmpty(message))
                {
                    email.message = message;
                }

                email.maptitle = maptitle;
                email.To = user.Email;

                Log.Info("SendMail PublicMapDeleted to " + email.To);

                email.Send();
            }
            catch (Exception ex)
            {
                ErrorSignal.FromCurrentContext().Raise(ex);
                throw ex;
            }
        }
        #endregion

        #region Helpers
        private static void SetLanguage(string language)
        {
            // A null language keeps the thread's current cultures; otherwise culture and UI
            // culture are both set to the same value.
            if (language != null)
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(language);
                System.Threading.Thread.CurrentThread.CurrentUICulture = System.Threading.Thread.CurrentThread.CurrentCulture;
            }
        }
        public static string SendErrorEmail(string to, string message)
        {
            try
            {
                dynamic email = new Email(Templates.Error.ToString());
                email.To = to;
                email.Subject = "Error at " + ALTALIXBase.ALTALIXSettings.GetPublicUrl();
                email.From = FromALTALIXEmail;
                email.Message = message;

                email.Send();
                Log.Info("SendMail CleverbridgeErrorEmail to " + email.To);

                // This is reached only when sending did not throw, so callers never get any other
                // return value.
                return "success";
            }
            catch (Exception ex)
            {
                ErrorSignal.FromCurrentContext().Raise(ex);
                // Rethrows with the original stack trace after the Elmah signal.
                throw;
            }
        }
        #endregion
    }
}
