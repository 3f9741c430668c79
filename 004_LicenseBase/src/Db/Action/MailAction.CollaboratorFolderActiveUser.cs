/*
 * Emails a user that another user has shared a folder with them, picking the template, subject and
 * sender by application, and returns "success" once the email is sent; any failure is reported to
 * Elmah and rethrown to the caller.
 */
using System;
using Postal;
using LicenseBase.Db.Model;
using OnlineBase;
using OnlineBase.Models;
using OnlineBase.Resources.Language;

namespace LicenseBase.Db.Action
{
    public partial class MailAction
    {
        //Folder
        public static string SendCollaboratorFolderActiveUser(DbUser us, string message, string link, string itemname, DbUser user, Applications app = Applications.ALTALIX)
        {
            try
            {
                // Called before the subject resources below are read.
                SetLanguage(us.Language);

                dynamic email;
                // A cast value of -1 is handled like ALTALIX; every other value takes the MVO
                // branch.
                if(app == Applications.ALTALIX || (int)app == -1)
                {
                    email = new Email(Templates.ColaboratorsFolder.ToString());
                    email.Subject = Emails.A_folder_has_been_shared_with_you_on_the_PelviLin_Shared_Workspace;
                    email.From = FromALTALIXEmail;
                }
                else
                {
                    email = new Email(Templates.MVOCollaboratorFolder.ToString());
                    email.Subject = MVOEmails.Sharing_Folder_Title;
                    email.From = FromMvoEmail;
                    // The caller's link is replaced here, so MVO emails always carry the
                    // configured root URL.
                    link = ALTALIXBase.ALTALIXSettings.MVOHardcodedRootUrl;
                }
                // An empty message becomes null, so the template sees null for both "" and no
                // message.
                if(message != null && message.Length < 1)
                    message = null; 
                email.To = us.Email;
                email.message = message;
                email.name = us.Name;
                email.link = link;
                email.itemname = itemname;
                email.sharername = user.Name;
                email.sharermail = user.Email;

                email.Send();
                Log.Info("SendMail CollaboratorFolder to " + email.To);
            }
            catch (Exception e)
            {
                Elmah.ErrorSignal.FromCurrentContext().Raise(e);
                // A bare throw keeps the original stack trace, so the success return is reached
                // only after Send completes.
                throw;
            }
            return "success";
        }
    }
}
