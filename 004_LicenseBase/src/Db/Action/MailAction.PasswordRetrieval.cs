/*
 * Builds and sends a password-reset email through Postal, with template, subject and sender picked
 * by application: ALTALIX or -1 get the NewPassword template and ALTALIX sender, and any other
 * value gets the MVO reset template and sender. Both methods send to the account's address and
 * pass the link into the template. They differ only in the greeting name. Failures are reported to
 * Elmah and then rethrown to the caller.
 */
using System;
using Dapper;
using LicenseBase.Db.Model;
using OnlineBase;
using OnlineBase.Models;
using Elmah;
using Postal;
using System.Web.Mvc;
using OnlineBase.Resources;
using Language = OnlineBase.Resources.Language;
namespace LicenseBase.Db.Action
{
    public partial class MailAction
    {
        /// <summary>
        /// Sends the reset link to the account holder, greeting them by their own name; ALTALIX is the
        /// default when no application is passed.
        /// </summary>
        public static void SendRetrievalEmail(DbUser user, string retrievalurl, Applications app = Applications.ALTALIX)
        {
            try
            {
                // Declared dynamic so that retrievalurl and name can be set as template values on
                // the Postal email.
                dynamic email;
                // A value of -1 is not a named member, so it is checked as an int; it gets the ALTALIX
                // template, subject and sender rather than falling through to MVO.
                if (app == Applications.ALTALIX || (int)app == -1)
                {
                    email = new Email(Templates.NewPassword.ToString());
                    email.Subject = Language.Emails.Forgot_your_password;
                    email.From = FromALTALIXEmail;
                }
                else
                {
                    email = new Email(Templates.MVOResetPassword.ToString());
                    email.Subject = Language.MVOEmails.ResetPassword_Title;
                    email.From = FromMvoEmail;
                }
                email.To = user.Email;
                email.retrievalurl = retrievalurl;
                email.name = user.Name;
                // The log line below runs only if Send returns without throwing.
                email.Send();

                Log.Info("SendMail RetrievalEmail to " + email.To);
            }
            catch (Exception ex)
            {
                // Reports the error to Elmah for the current context, then the bare throw rethrows
                // it with its original stack trace.
                ErrorSignal.FromCurrentContext().Raise(ex);
                throw;
            }

        }
        /// <summary>
        /// Works the same as SendRetrievalEmail, but greets the recipient with the supplied
        /// username while still sending to user.Email.
        /// </summary>
        public static void SendRetrievalEmailOtherUser(DbUser user, string username, string retrievalurl, Applications app = Applications.ALTALIX)
        {
            try
            {
                dynamic email;
                // Same application test as in SendRetrievalEmail; a change to one must be mirrored
                // in the other.
                if (app == Applications.ALTALIX || (int)app == -1)
                {
                    email = new Email(Templates.NewPassword.ToString());
                    email.Subject = Language.Emails.Forgot_your_password;
                    email.From = FromALTALIXEmail;
                }
                else
                {
                    email = new Email(Templates.MVOResetPassword.ToString());
                    email.Subject = Language.MVOEmails.ResetPassword_Title;
                    email.From = FromMvoEmail;
                }
                email.To = user.Email;
                email.retrievalurl = retrievalurl;
                email.name = username;
                email.Send();

                Log.Info("SendMail RetrievalEmail to " + email.To);
            }
            catch (Exception ex)
            {
                ErrorSignal.FromCurrentContext().Raise(ex);
                throw;
            }

        }
    }
}
