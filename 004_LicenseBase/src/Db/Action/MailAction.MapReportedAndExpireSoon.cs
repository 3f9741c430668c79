/*
 * Sends two kinds of templated mail through Postal: each method picks a template, fills the
 * dynamic email with the values that template reads, sends it, logs the recipient and returns
 * "success". Any failure is reported to Elmah for the current context and then rethrown, so a
 * caller never gets a return value for a mail that was not sent.
 */
using System;
using System.Web;
using Elmah;
using LicenseBase.Db.Model;
using OnlineBase;
using Postal;
using Dapper;
using OnlineBase.Resources.Language;

namespace LicenseBase.Db.Action
{
    public partial class MailAction
    {
        public static string SendMapReportedEMail(string to, string message, string mapurl)
        {
            try
            {
                dynamic email = new Email(Templates.PublicMapsMapReported.ToString());
                email.To = to;
                email.Subject = "Public map reported ";
                email.message = message;
                email.mapurl = mapurl;
                email.From = FromALTALIXEmail;
                email.Send();
                Log.Info("SendMail CleverbridgeErrorEmail to " + email.To);
                return "success";
            }
            catch (Exception e)
            {
                ErrorSignal.FromCurrentContext().Raise(e);
                // A bare throw keeps the original stack trace, unlike rethrowing the caught
                // variable.
                throw;
            }
        }

        public static string SendExpireInFiveDaysMail(DbUser user, string buyurl)
        {
            try
            {
                // This runs before the subject is read from the Emails resource, so any language
                // it sets applies to that lookup.
                SetLanguage(user.Language);
                dynamic email = new Email(Templates.ExpireInFiveDays.ToString());
                email.Subject = Emails.Your_PelviLin_Shared_Workspace_Demo_Account_is_about_to_expire;
              
                email.From = FromALTALIXEmail;

                email.admin = user.Admin;
                email.To = user.Email;
                email.name = user.Name;
                email.buyurl = buyurl;
                email.Send();
                Log.Info("SendMail ExpireInFiveDaysMail to " + email.To);
                return "success";
            }
            catch (Exception e)
            {
                ErrorSignal.FromCurrentContext().Raise(e);
                throw;
            }
        }
    }
}
