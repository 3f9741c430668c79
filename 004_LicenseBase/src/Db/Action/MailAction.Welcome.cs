/*
 * Builds and sends two welcome emails from Postal templates, picking either the shared-workspace
 * template and sender or the MVO one based on the app argument. Each method sets the user's
 * language before reading the subject resources, fills the template's dynamic fields, sends, logs
 * the recipients and returns "success". Any failure is reported to Elmah and rethrown, so callers
 * still see it.
 */
using Elmah;
using LicenseBase.Db.Model;
using OnlineBase;
using Postal;
using System;
using System.Security.Principal;
using System.Web.Http;
using System.Web.Mvc;

namespace LicenseBase.Db.Action
{
    public partial class MailAction
    {
        public static string SendWelcomeThroughToolsMail(DbUser user, string createpasswordurl, string salesemail, OnlineBase.Models.Applications app = OnlineBase.Models.Applications.ALTALIX)
        {
            try
            {
                SetLanguage(user.Language);
                dynamic email;
                // A cast value of -1 is treated like ALTALIX, so any app outside the enum that maps to
                // -1 still gets the shared workspace template and sender.
                if (app == OnlineBase.Models.Applications.ALTALIX || (int)app == -1)
                {
                    email = new Email(Templates.WelcomeThroughTools.ToString());
                    email.Subject = OnlineBase.Resources.Language.Emails.Welcome_to_the_pelvilin_shared_workspace;
                    email.From = FromALTALIXEmail;
                }
                else
                {
                    email = new Email(Templates.MVOWelcomeThroughTools.ToString());
                    email.Subject = OnlineBase.Resources.Language.MVOEmails.Welcome_Through_Tools_Title;
                    email.From = FromMvoEmail;
                }
                string receiver = user.Email; 
                if (!String.IsNullOrEmpty(salesemail)) 
                {
                    receiver += "," + salesemail; 
                }
                email.To = receiver;
                // Dynamic member names are looked up by the template at render time, so renaming
                // them here breaks the mail body without a compile error.
                email.retrievalurl = createpasswordurl;
                email.name = user.Name;

                email.Send();
                // Logging runs only after Send returns, so a failed send is never logged as sent.
                OnlineBase.Log.Info("SendMail WelcomeThroughToolsMail to " + email.To);

                return "success";
            }
            catch (Exception ex)
            {
                ErrorSignal.FromCurrentContext().Raise(ex);
                // A bare throw keeps the original stack trace after Elmah records the error.
                throw;
            }
        }

        public static string SendWelcomeToCustomerEmail(DbUser user, string customername, string setpasswordurl = null, OnlineBase.Models.Applications app = OnlineBase.Models.Applications.ALTALIX)
        {
            try
            {
                SetLanguage(user.Language);
                dynamic email;
                // Same app selection as the tools mail, so a cast value of -1 also gets the
                // workspace template here.
                if (app == OnlineBase.Models.Applications.ALTALIX || (int)app == -1)
                {
                    email = new Email(Templates.WelcomeToSharedWorkspaceCustomer.ToString());
                    email.Subject = OnlineBase.Resources.Language.Emails.Welcome_to_the_pelvilin_shared_workspace;
                    email.From = FromALTALIXEmail;
                }
                else
                {
                    email = new Email(Templates.MVOWelcomeToMVOCustomer.ToString());
                    email.Subject = OnlineBase.Resources.Language.MVOEmails.WelcomeCustomer_Title;
                    email.From = FromMvoEmail;
                }
                // This defaults to null when no URL is passed and is assigned unchanged.
                email.setpasswordurl = setpasswordurl;
                email.To = user.Email;
                email.name = user.Name;
                // The address is exposed a second time as a template field, apart from the To
                // header.
                email.email = user.Email;
                email.customername = customername; 

                email.Send();
                OnlineBase.Log.Info("SendMail WelcomeToCustomerEmail to " + email.To);

                return "success";
            }
            catch (Exception ex)
            {
                ErrorSignal.FromCurrentContext().Raise(ex);
                throw;
            }
        }
    }
}
