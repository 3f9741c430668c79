/*
 * Sends two Postal emails: a notice that a user account was deleted and an account-activation mail
 * after a purchase. Each sender calls SetLanguage first, then picks a template, subject and sender
 * address by application, fills recipient and template fields on a dynamic Email, sends it and
 * logs the recipient. Any failure is reported to Elmah and rethrown. GetSettingsStr turns a list
 * of setting changes into display strings.
 */
using Elmah;
using LicenseBase.Db.Model;
using OnlineBase;
using OnlineBase.Models;
using OnlineBase.Resources.Language;
using Postal;
using System;
using System.Collections.Generic;
using System.Web;

namespace LicenseBase.Db.Action
{
    public partial class MailAction
    {
        /// <summary>
        /// Sends the account-deleted notice in the user's language. Applications.ALTALIX and the value
        /// -1 both get the ALTALIX template, subject and sender; any other value gets the MVO ones. Any
        /// exception is logged to Elmah and then rethrown, so the caller still sees the failure.
        /// </summary>
        public static void SendUserDeleted(DbUser user, Applications app = Applications.ALTALIX)
        {
            try
            {
                // Runs before any Emails or MVOEmails resource string is read below, so the
                // language is set from user.Language before the subject is chosen.
                SetLanguage(user.Language);
                // Dynamic because Postal's Email takes arbitrary members such as name and
                // retrievalurl, which the template reads as model values.
                dynamic email = null;

                // A cast of -1 matches no named Applications member, yet it is routed to the ALTALIX
                // branch here.
                if (app == Applications.ALTALIX || app == (Applications) (-1))
                {
                    email = new Email(Templates.UserDeleted.ToString());
                    email.Subject = Emails.Settings_Changed_Title;
                    email.From = FromALTALIXEmail;
                }
                else
                {
                    email = new Email(Templates.MVOUserDeleted.ToString());
                    email.Subject = MVOEmails.Settings_Changed_Title;
                    email.From = FromMvoEmail;
                }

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

        /// <summary>
        /// Maps each change to one string: the MVOEmails text for most values and the literal
        /// "Email" for UserSettings.Email. A value with no case adds nothing, so the result can be
        /// shorter than the input, and an empty input gives an empty list. Example:
        /// [Password_updated, Email] gives [MVOEmails.Settings_Changed_Password_updated, "Email"].
        /// </summary>
        static List<string> GetSettingsStr(List<UserSettings> changelist)
        {
            List<string> list = new List<string>();
            foreach (UserSettings u in changelist)
            {
                switch (u)
                {
                    case UserSettings.Admin_rights_added: list.Add(MVOEmails.Settings_Changed_Admin_rights_added); break;
                    case UserSettings.Admin_rights_removed: list.Add(MVOEmails.Settings_Changed_Admin_rights_removed); break;
                    case UserSettings.Email: list.Add("Email"); break;
                    case UserSettings.Password_updated: list.Add(MVOEmails.Settings_Changed_Password_updated); break;
                    case UserSettings.Externallogin_added: list.Add(MVOEmails.Settings_Changed_Externallogin_added); break;
                    case UserSettings.Externallogin_removed: list.Add(MVOEmails.Settings_Changed_Externallogin_removed); break;
                }
            }
            return list;
        }

        /// <summary>
        /// Unlike SendUserDeleted, the language comes from the parameter, not user.Language, and
        /// only Applications.ALTALIX takes the ALTALIX subject and sender, so -1 falls to the else
        /// branch. Both branches use the same template. The method returns "success" only after
        /// Send returns; any failure is thrown.
        /// </summary>
        public static string SendActivateAccountAfterCBPurchase(DbUser user, string activatelink, Applications app = Applications.ALTALIX, string language = "")
        {
            try
            {
                SetLanguage(language);
                dynamic email = null;

                if (app == Applications.ALTALIX)
                {
                    email = new Email(Templates.MVOActivateAccountAfterCBPurchase.ToString());
                    email.Subject = Emails.Welcome_to_the_pelvilin_shared_workspace;
                    email.From = FromALTALIXEmail;
                }
                else
                {
                    email = new Email(Templates.MVOActivateAccountAfterCBPurchase.ToString());
                    email.Subject = MVOEmails.Welcome_Through_Tools_Title;
                    email.From = FromMvoEmail;

                }
                
                email.To = user.Email;
                // Passes the activation link to the template as retrievalurl.
                email.retrievalurl = activatelink;
                email.name = user.Name;

                email.Send();
                Log.Info("SendMail ActivateAccountAfterCBPurchase to " + email.To);
                return "success";
            }
            catch (Exception e)
            {
                ErrorSignal.FromCurrentContext().Raise(e);
                // A bare throw keeps the original stack trace after Elmah has recorded the
                // exception.
                throw;
            }
        }

    }
}
