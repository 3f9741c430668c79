/*
 * For the users returned by LicenseAction.DeleteExpiredInactiveUsers, with a one-day interval,
 * logs each deletion with the whole days since last login and emails the list to two alert
 * recipients. Nothing is sent when no user comes back.
 */
using System;
using System.Linq;
using LicenseBase.Db.Action;
using LicenseBase.Db.Model;
using PelviLin.CronJob;

namespace LicenseBase.Cronjobs
{
    public class DeleteInactiveExpiredUsers : PelviLin.CronJob.CronJob
    {
        public DeleteInactiveExpiredUsers() : base("DeleteInactiveExpiredUsers", new TimeSpan(1, 0, 0, 0), new DateTime(2018, 1, 1, 6, 0, 0)) { }

        public override void Run()
        {
            var users = LicenseAction.DeleteExpiredInactiveUsers();
            if (users.Any())
            {
                var deletedUsersString = "";
                foreach (var user in users)
                {
                    // Separators go only between entries, so a single user gives no trailing
                    // break.
                    if(deletedUsersString != "")
                    {
                        deletedUsersString += "<br/>\r\n";
                    }
                    // Days are floored and stay 0 when the user never logged in, e.g. a last login
                    // 10.7 days ago logs as 10.
                    double days = 0;
                    if(user.LastLogin != null)
                    {
                        days = Math.Floor((DateTime.UtcNow - user.LastLogin.Value).TotalDays);
                    }
                    var logString = $"User {user.Id} deleted because of inactivity in {days} days";
                    deletedUsersString += logString;
                    OnlineBase.Log.Info(logString);
                }
                var text = "Customers with the DeleteOnInactivityDays property has users who should be deleted<br/>\r\n" + deletedUsersString;
                // The whole text, markup included, is HTML-encoded before both mails are sent.
                text = System.Net.WebUtility.HtmlEncode(text);
                MailAction.SendErrorEmail("alerts.primary@company.example", text);
                MailAction.SendErrorEmail("alerts.secondary@company.example", text);
            }
        }
    }
}
