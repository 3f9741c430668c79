/*
 * Emails one user that another user shared a file with them. The application picks the template
 * and sender, the model fields are filled from both users, and the message is sent and the
 * recipient logged. Any failure is reported to Elmah and rethrown, so "success" comes back only
 * when every step finished.
 */
using LicenseBase.Db.Model;
using System.Web.UI;
using System.Web.UI.WebControls;
using OnlineBase;
using System;
using System.Web;
using System.Web.Routing;
using OnlineBase.Models;

namespace LicenseBase.Db.Action
{
    public partial class MailAction
    {
        /// <summary>
        /// us supplies the recipient's language, address and name, while user supplies the sharer's
        /// name and address.
        /// </summary>
        public static string SendCollaboratorFileActiveUser(DbUser us, string message, string link, string itemname, DbUser user, Applications app = Applications.MVO)
        {
            try
            {
                // Called before any resource string below is read.
                SetLanguage(us.Language);
                dynamic email;
                // Undefined and MVO both take the ColaboratorsFile template and ALTALIX sender; every
                // other application gets the MVO template.
                if (app == Applications.Undefined || app == Applications.MVO) {
                    email = new Postal.Email(Templates.ColaboratorsFile.ToString());

                    email.Subject = OnlineBase.Resources.Language.Emails.A_file_has_been_shared_with_you_on_the_PelviLin_Shared_Workspace;
                    email.From = FromALTALIXEmail;
                }
                else
                {
                    email = new Postal.Email(Templates.MVOCollaboratorFile.ToString());

                    email.Subject = OnlineBase.Resources.Language.MVOEmails.Sharing_File_Title;
                    email.From = FromMvoEmail;
                }
                // Only an empty message becomes null, so "" and null reach the template alike,
                // while " " stays as it is.
                if (message != null && message.Length < 1)
                    message = null;

                email.To = us.Email;
                email.message = message;
                email.name = us.Name;
                email.link = link;
                email.itemname = itemname;
                email.sharername = user.Name;
                email.sharermail = user.Email;
                email.Send();
                // Reached only after Send returns, so a failed send is never logged.
                Log.Info("SendMail CollaboratorFile to " + email.To);
            }
            catch (Exception e)
            {
                // After reporting, throw rethrows with the original stack trace.
                Elmah.ErrorSignal.FromCurrentContext().Raise(e);
                throw;
            }
            return "success";
        }
    }
}
