/*
 * Builds and sends two localized notification emails through Postal: a welcome mail carrying an
 * activation link, and a notice listing changed user settings. Each method first sets the
 * language, then uses the Applications value to choose the template, subject and sender, fills the
 * dynamic template fields, sends, and logs the recipient. Any failure is reported to Elmah and
 * rethrown.
 */
using Elmah;
using LicenseBase.Db.Model;
using OnlineBase.Models;
using OnlineBase.Resources.Language;
using Postal;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Web;
using System.Web.Hosting;
using OnlineBase;

namespace LicenseBase.Db.Action
{
    public partial class MailAction
    {
        public static string SendWelcomeCreateAfterCBPurchase(string emailaddress, string name, string activatelink, Applications app = Applications.Undefined, string language="")
        {
            try
            {
                SetLanguage(language);
                dynamic email;
                // Undefined gets the ALTALIX sender and workspace subject, and any other app gets
                // the MVO subject and sender; both branches use the same template.
                if (app == Applications.Undefined)
                {
                    email = new Email(Templates.MVOWelcomeCreateAfterCBPurchase.ToString());
                    email.Subject = Emails.Welcome_to_the_pelvilin_shared_workspace;
                    email.From = FromALTALIXEmail;
                }
                else
                {
                    email = new Email(Templates.MVOWelcomeCreateAfterCBPurchase.ToString());
                    email.Subject = MVOEmails.Welcome_Through_Tools_Title;
                    email.From = FromMvoEmail;
                }
                email.To = emailaddress;
                // The template reads the activation link under the field name retrievalurl.
                email.retrievalurl = activatelink;
                email.name = name;
                email.Send();
                Log.Info("SendMail WelcomeCreateAfterCBPurchase to " + email.To);
                // This is reached only when Send did not throw, so callers never get any other
                // string back.
                return "success";
            }
            catch (Exception e)
            {
                ErrorSignal.FromCurrentContext().Raise(e);
                // A bare throw keeps the original stack trace after Elmah has logged the
                // exception.
                throw;
            }
        }

        public static void SendUserSettingsChanged(DbUser user, List<UserSettings> changelist, Applications app = Applications.Undefined)
        {
            try
            {
                // The language comes from the user record rather than from a parameter.
                SetLanguage(user.Language);
                // The change list is turned into a single string before the template gets it.
                var changes = GetSettingsStr(changelist);
                dynamic email;
                // Configuration is handled like Undefined, so only the remaining apps get the MVO
                // template, subject and sender.
                if (app == Applications.Undefined || app == Applications.Configuration)
                {
                    email = new Email(Templates.UserSettingsChanged.ToString());
                    email.Subject = Emails.Settings_Changed_Title;
                    email.From = FromALTALIXEmail;
                }
                else
                {
                    email = new Email(Templates.MVOUserSettingsChanged.ToString());
                    email.Subject = MVOEmails.Settings_Changed_Title;
                    email.From = FromMvoEmail;
                }
                email.changelist = changes;
                email.To = user.Email;
                email.name = user.Name;
                email.Send();
                Log.Info("SendMail SettingsChanged to " + email.To);
            }
            catch (Exception e)
            {
                ErrorSignal.FromCurrentContext().Raise(e);
                throw;
            }
        }
    }
}
