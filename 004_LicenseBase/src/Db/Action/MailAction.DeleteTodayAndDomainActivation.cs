/*
 * Builds and sends two templated notification emails through Postal's dynamic Email: a notice that
 * files are deleted today, and an account activation link after a demo domain is created. Each
 * method first applies the user's stored language, then picks a template, subject and sender by
 * application, fills the template's fields, sends, logs and returns "success". Any failure is
 * reported to Elmah and rethrown, so callers still see the original exception.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using OnlineBase;
using Postal;
using Microsoft.AspNet.Identity;

namespace LicenseBase.Db.Action
{
    public partial class MailAction
    {

        public static string SendNotifyDeleteTodayEmail(Model.DbUser user, OnlineBase.Models.Applications app, string url = null)
        {
            try
            {
                // Called before the localized Subject is read, so the language set here can apply
                // to it.
                SetLanguage(user.Language);

                dynamic email = new Email(Templates.MVONotifyFileDeletionToday.ToString());
                email.Subject = OnlineBase.Resources.Language.MVOEmails.Notify_Subject_Files_deleted_today;

                // Only All and PelvilinVideoOnline use this fixed sender; every other application
                // uses FromMvoEmail.
                if (app == OnlineBase.Models.Applications.All || app == OnlineBase.Models.Applications.PelvilinVideoOnline)
                {
                    email.From = "NoReply@mailer.example";
                }
                else
                {
                    email.From = FromMvoEmail;
                }
                email.To = user.Email;
                // When no url is passed, buyurl is null and the template receives null.
                email.buyurl = url;
                email.admin = user.Admin;
                email.name = user.Name;
                email.Send();

                OnlineBase.Log.Info("SendMail NotifyDeleteTodayEmail to " + email.To);
                return "success";
            }
            catch (Exception ex)
            {
                Elmah.ErrorSignal.FromCurrentContext().Raise(ex);
                // A bare throw keeps the original stack trace after Elmah has recorded the error.
                throw;
            }

        }

        public static string SendActivationAfterDemoIsCreatedDomain(String uemail, String activationurl, string customername, OnlineBase.Models.Applications app = OnlineBase.Models.Applications.All)
        {
            try
            {
                // The stored user supplies only the language and name; the recipient is uemail
                // exactly as passed in. If this returns null, reading user.Language throws and
                // ends in the catch block.
                Model.DbUser user = UserAction.Get(uemail);

                SetLanguage(user.Language);
                dynamic email;
                // Only All gets the workspace welcome template and the ALTALIX sender; every other
                // application gets the MVO demo template and sender.
                if (app == OnlineBase.Models.Applications.All)
                {
                    email = new Email(Templates.WelcomeActivateDomain.ToString());
                    email.Subject = OnlineBase.Resources.Language.Emails.Verify_your_PelviLin_Shared_Workspace_Account;
                    email.From = FromALTALIXEmail;
                }
                else
                {
                    email = new Email(Templates.MVOActivationAfterDemoIsCreatedDomain.ToString());
                    email.Subject = OnlineBase.Resources.Language.MVOEmails.DemoActivate_Title;
                    email.From = FromMvoEmail;
                }

            
                email.customername = customername;
                email.To = uemail;
                email.link = activationurl;
                email.name = user.Name;
                email.Send();


                OnlineBase.Log.Info("SendMail ActivationAfterDemoIsCreatedDomain to " + email.To);
                return "success";
            }
            catch (Exception ex)
            {
                Elmah.ErrorSignal.FromCurrentContext().Raise(ex);
                throw;
            }

        }
    }
}
