/*
 * Sends two notification emails through Postal templates: an account-disabled notice carrying a
 * purchase link, and a license-count-exceeded notice. Each method builds a dynamic Email from a
 * template name, sets subject, sender and recipient, sends it, logs the recipient and returns
 * "success"; any failure is reported to Elmah and rethrown.
 */
using Elmah;
using OnlineBase;
using OnlineBase.Resources.Language;
using Postal;
using System;

namespace LicenseBase.Db.Action
{
    public partial class MailAction
    {
        #region Constants

        static string FromMvoEmail = "MindViewOnline <noreply@mindmap-service.example>";
        static string FromALTALIXEmail = "SharedWorkspace <noreply@workspace-service.example>";

        #endregion

        #region Public Methods

        public static string SendAccountDisabledMail(LicenseBase.Db.Model.DbUser user, string buyurl)
        {
            try
            {
                // Runs before the subject is read from the Emails resources, so the user's
                // language is set first.
                SetLanguage(user.Language);
                // The template name comes from the enum member's name, so that name must match the
                // mail view.
                dynamic email = new Email(Templates.AccountDisabled.ToString());
                email.Subject = Emails.Your_PelviLin_Shared_Workspace_Account_has_been_disabled;
                email.From = FromALTALIXEmail;
                email.To = user.Email;
                // The name and buyurl properties are read by the template.
                email.name = user.Name;
                email.buyurl = buyurl;
                email.Send();
                Log.Info("SendMail AccountDisabledMail to " + email.To);
                return "success";
            }
            catch (Exception e)
            {
                // Reports to Elmah, then rethrows, so "success" is returned only after Send
                // completes.
                ErrorSignal.FromCurrentContext().Raise(e);
                throw;
            }
        }

        public static string SendLicenseExceededEmail(string uemail)
        {
            try
            {
                // An exception from this lookup ends the method before any email is built.
                UserAction.Get(uemail);
                dynamic email = new Email(Templates.LicenseCountExceeded.ToString());
                email.Subject = Emails.License_Count_Exceeded_Subject;
                email.From = FromALTALIXEmail;
                email.To = uemail;
                email.Send();
                Log.Info("SendMail LicenseExceededEmail to " + email.To);
                return "success";
            }
            catch (Exception e)
            {
                ErrorSignal.FromCurrentContext().Raise(e);
                throw;
            }
        }

        #endregion
    }
}
