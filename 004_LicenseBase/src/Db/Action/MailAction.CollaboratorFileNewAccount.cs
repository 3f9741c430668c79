/*
 * Builds and sends a Postal template email inviting someone without an account to a shared file,
 * picking the template, subject and sender by app, then logs success or reports the failure to
 * Elmah and rethrows it.
 */
using System;
using LicenseBase.Db.Model;
using OnlineBase;
using OnlineBase.Models;
using OnlineBase.Resources.Language;
using Postal;
using Dapper;
using DapperExtensions;
using System.Transactions;
using Elmah;

namespace LicenseBase.Db.Action
{
    public partial class MailAction
    {
        /// <summary>
        /// Sends the invitation for a file shared with someone who has no account yet. An app of -1
        /// is the default and is treated the same as ALTALIX. Other values get the MVO template and
        /// sender.
        /// </summary>
        public static string SendCollaboratorFileNewAccount(string uemail, string itemurl, string passwordseturl, string itemname, DbUser sharer, Applications app = (Applications)(-1), string message = null)
        {
            try
            {
                // Runs before any subject resource is read, so the subject lines below are read
                // after the recipient's language is set.
                SetLanguage(UserAction.Get(uemail).Language);
                // Dynamic because Postal email fields are set as dynamic properties; the names
                // assigned below must match those the template uses.
                dynamic email;
                if ((int)app == -1 || (int)app == (int)Applications.ALTALIX)
                {
                    email = new Postal.Email(Templates.WelcomeBySharingFile.ToString());
                    email.Subject = Emails.A_file_has_been_shared_with_you_on_the_PelviLin_Shared_Workspace;
                    email.From = FromALTALIXEmail;
                }
                else
                {
                    email = new Postal.Email(Templates.MVOCollaboratorFileNewAccount.ToString());
                    email.Subject = MVOEmails.Sharing_File_Title;
                    email.From = FromMvoEmail;
                }
                email.message = message;
                email.To = uemail;
                email.link = itemurl;
                email.link2 = passwordseturl;
                email.itemname = itemname;
                email.sharername = sharer.Name;
                email.sharermail = sharer.Email;
                // The log line and the "success" result are reached only if sending throws
                // nothing.
                email.Send();
                Log.Info("SendMail CollaboratorFileNewAccount to " + email.To); return "success";
            }
            catch (Exception ex)
            {
                // Elmah records the error, then the bare throw passes the original exception and
                // stack on to the caller.
                ErrorSignal.FromCurrentContext().Raise(ex);
                throw;
            }
        }
    }
}
