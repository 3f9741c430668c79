/*
 * Builds and sends an email inviting a user into a customer account, choosing a general invite
 * template or an account-merge template by application. Template fields come from the recipient,
 * the inviter and the arguments. Failures are reported through Elmah and rethrown, so a return
 * always means "success".
 */
using System;
using System.Linq;
using System.Web;
using Dapper;
using LicenseBase.Db.Model;
using OnlineBase;
using OnlineBase.Models;
using Postal;
using System.Net.Http;


namespace LicenseBase.Db.Action
{
    public partial class MailAction
    {

        public static string SendCustomerInviteMail(DbUser user, string message, string inviteurl, DbUser from, string customername, Applications app = Applications.OTHER, int usercount = 1, string oldcustomer="")
        {
            try{
                // Runs before the Subject resource strings are read below.
                SetLanguage(user.Language);
                dynamic email;

                // OTHER and NONE share the general template; every other application gets the
                // merge template.
                if(app == Applications.OTHER || app == Applications.NONE) {
                    email = new Email(Templates.InviteToCustomer.ToString()); 
                    email.Subject = OnlineBase.Resources.Language.Emails.You_have_been_invited_to_join_another_account;
                    email.From = FromALTALIXEmail;
                } else {
                    email = new Email(Templates.MVOMergeAccountsInvite.ToString()); 
                    email.Subject = OnlineBase.Resources.Language.MVOEmails.MergeAccount_Title;
                    email.From = FromMvoEmail;
                }

                email.To = user.Email;
                email.name = user.Name;
                // Concatenation turns the count into text, so 3 becomes "3".
                email.usercount = ""+usercount;
                email.customername = customername;
                email.invitername = from.Name;
                email.oldname = oldcustomer; //Used when merging accounts only
                email.inviteremail = from.Email;
                // An empty message becomes null, matching an absent one; a single space has length
                // 1 and is kept.
                if(message != null && message.Length < 1) {
                    message = null;
                }

                email.message = message;
                email.link = inviteurl;
                email.Send();
                Log.Info("SendMail CustomerInviteMail to "+email.To);
                return "success";
            }
            catch(Exception ex) {
                Elmah.ErrorSignal.FromCurrentContext().Raise(ex);
                // A bare throw keeps the original stack trace for callers.
                throw;
            }

        }
    }
}
