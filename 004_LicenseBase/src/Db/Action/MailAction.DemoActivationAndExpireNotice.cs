/*
 * Sends two templated Postal emails: an account activation message after a demo is created, and a
 * warning that a license is about to expire. Each method sets the language from the user's stored
 * preference before reading any localized subject. It then picks the template, subject and sender
 * from the application value, fills the template fields, sends, logs and returns "success". Any
 * exception is reported to Elmah and rethrown, so callers still see the failure.
 */
using Elmah;
using OnlineBase;
using OnlineBase.Models;
using System;
using LicenseBase.Db.Model; 
using OnlineBase.Resources;
using Language = OnlineBase.Resources.Language;

namespace LicenseBase.Db.Action
{
    public partial class MailAction
    {
        public static string SendActivationAfterDemoIsCreated(string uemail, string activationurl, Applications app = Applications.Unknown)
        {
            try
            { 
                // The stored user record supplies the language and the display name. The email
                // address is used only for this lookup and as the recipient.
                var user = UserAction.Get(uemail); 
                SetLanguage(user.Language);
                
                dynamic e;

                // SharedWorkspace and Unknown build identical emails. Every other application
                // value falls through to the MVO demo template and the MVO sender.
                if (app == Applications.SharedWorkspace)
                {
                    e = new Postal.Email(Templates.WelcomeActivate.ToString());
                    e.Subject = Language.Emails.Verify_your_PelviLin_Shared_Workspace_Account;
                    e.From = FromALTALIXEmail;
                }
                else if (app == Applications.Unknown)
                {
                    e = new Postal.Email(Templates.WelcomeActivate.ToString());
                    e.Subject = Language.Emails.Verify_your_PelviLin_Shared_Workspace_Account;
                    e.From = FromALTALIXEmail;
                }
                else
                {
                    e = new Postal.Email(Templates.MVOActivationAfterDemoIsCreated.ToString());
                    e.Subject = Language.MVOEmails.DemoActivate_Title;
                    e.From = FromMvoEmail;
                }
                e.To = uemail;

                // The "link" and "name" properties are read by the template, so their spelling
                // must match the names used there.
                e.link = activationurl;
                e.name = user.Name;

                // The send is logged, and "success" returned, only when Send completes without
                // throwing.
                e.Send();
                OnlineBase.Log.Info("SendMail ActivationAfterDemoIsCreated to " + e.To);
                return "success";
            }
            catch (Exception ex)
            {
                ErrorSignal.FromCurrentContext().Raise(ex);
                // The bare throw rethrows the original exception with its stack trace intact after
                // Elmah has recorded it.
                throw;
            }
        }

        public static string SendNotifyExpireEmail(DbUser user, Applications app, string url = null, int daysremaining = 0)
        {
            try
            {
                SetLanguage(user.Language);

                dynamic e;

                // Only CleverbridgeMVO gets the CB template. For example, CleverbridgeALTALIX gets
                // the demo subject and template.
                if (app == Applications.CleverbridgeMVO)
                {
                    e = new Postal.Email(Templates.MVONotifyCBLicenseExpireNDays.ToString());
                    e.Subject = Language.MVOEmails.Notify_Subject_CB_about_to_expire; 
                }
                else
                {
                    e = new Postal.Email(Templates.MVONotifyDemoLicenseExpireNDays.ToString());
                    e.Subject = Language.MVOEmails.Notify_Subject_Demo_about_to_expire;
                }

                // The template and the sender are chosen separately: CleverbridgeALTALIX gets the CB
                // template with the no-reply sender, while Unknown gets the demo template with
                // that sender.
                if (app == Applications.Unknown || app == Applications.CleverbridgeALTALIX)
                {
                    e.From = "NoReply@mailer.example";
                }
                else
                {
                    e.From = FromMvoEmail;
                }

                e.To = user.Email;
                // With the defaults, the template receives a null buy URL and a day count of 0.
                e.buyurl = url;
                e.name = user.Name;
                e.days = daysremaining;

                e.Send();
                Log.Info("SendMail NotifyExpireEmail in " + daysremaining + " day(s) to " + e.To);
                return "success";
            }
            catch (Exception ex)
            {
                ErrorSignal.FromCurrentContext().Raise(ex);
                Log.Error("Error SendMail NotifyExpireEmail in " + daysremaining + " day(s) to " + user.Email, null);
                throw;
            }
        }
    }
}
