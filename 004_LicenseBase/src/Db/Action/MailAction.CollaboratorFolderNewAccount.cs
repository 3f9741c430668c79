/*
 * Sends one email telling a recipient that a folder was shared with them, choosing the template,
 * subject and sender by application and filling the template with the links and the sharer's
 * details. The recipient's stored language is set first; failures are logged and rethrown.
 */
using OnlineBase.Resources.Language;
using Postal;
using System;
using System.Web;
using System.Xml.Serialization;
using LicenseBase.Db.Action;
using LicenseBase.Db.Model;
using Elmah;
using OnlineBase;
using OnlineBase.Models;

namespace LicenseBase.Db.Action
{
    public partial class MailAction
    {
        /// <summary>
        /// An app of -1, the default, means no application was given and takes the shared-workspace
        /// branch.
        /// </summary>
        public static string SendCollaboratorFolderNewAccount(string uemail, string itemurl, string passwordseturl, string itemname, DbUser sharer, Applications app = (Applications)(-1), string message = null)
        {
            try
            {
                // Set before the localized subject strings below are read.
                SetLanguage(UserAction.Get(uemail).Language);
                dynamic email;

                if ((int)app == -1 || app == Applications.SharedWorkspace)
                {
                    email = new Postal.Email(Templates.WelcomeBySharingFolder.ToString());
                    email.Subject = Emails.A_folder_has_been_shared_with_you_on_the_PelviLin_Shared_Workspace;
                    email.From = FromALTALIXEmail;
                }
                else
                {
                    email = new Postal.Email(Templates.MVOCollaboratorFolderNewAccount.ToString());
                    email.Subject = MVOEmails.Sharing_Folder_Title;
                    email.From = FromMvoEmail;
                }

                email.To = uemail;
                // Members set on the dynamic email become the template's data; message may be
                // null.
                email.message = message;
                email.link = itemurl;
                email.link2 = passwordseturl;
                email.itemname = itemname;
                email.sharername = sharer.Name;
                email.sharermail = sharer.Email;
                email.Send();
                Log.Info("SendMail CollaboratorFolderNewAccount to " + email.To);
                return "success";
            }
            catch (Exception e)
            {
                // Logs the exception to the error log, then rethrows so callers still see the
                // failure.
                ErrorSignal.FromCurrentContext().Raise(e);
                throw;
            }
        }
    }
}
