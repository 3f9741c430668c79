/*
 * A daily cron job that emails customers about licenses that are close to expiry, have expired, or
 * are close to deletion. Run calls the stages in a fixed order: deletion notices first, then MVO
 * expiry notices, then ALTALIX expiry notices. Each stage stores a marker in the license's
 * MailsSent property. The expiry stages skip any license whose stored marker is already at or
 * below the current stage. The deletion stages store negative markers, which sit below every
 * expiry stage, so the expiry stages skip those licenses. Each method returns one "email
 * application" or "email" string per mail sent. CanRun limits the job to the Local data center.
 */
using LicenseBase.Db.Action;
using LicenseBase.Db.Model;
using LicenseBase.JSON;
using PelviLin.CronJob;
using OnlineBase;
using OnlineBase.Models;
using ALTALIXBase;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Net.Http;

namespace LicenseBase.Db.Action
{
    public class SchedulerAction : PelviLin.CronJob.CronJob
    {
        /// <summary>
        /// Registers the job under its name with an interval of one day (TimeSpan 1,0,0,0) and a
        /// first-run time of 06:00.
        /// </summary>
        public SchedulerAction() : base("NotifyDeleteLicenseExpired", new TimeSpan(1, 0, 0, 0), new DateTime(2016, 1, 1, 6, 0, 0))
        { }

        /// <summary>
        /// Run catches no exceptions, so a failed mail or query in one stage stops every stage
        /// after it for that run.
        /// </summary>
        public override void Run()
        {
            SchedulerAction.NotifyDeleteTodayFast();
            // The deletion mail receives 60 + dayssinceexpire, so -55, -50 and -30 pass 5, 10 and
            // 30 to the template.
            SchedulerAction.NotifyDeleteInNDaysFast(-55);
            SchedulerAction.NotifyDeleteInNDaysFast(-50);
            SchedulerAction.NotifyDeleteInNDaysFast(-30);
            SchedulerAction.NotifyLicenseExpired();
            // The 5-day stage runs before the 10-day stage. A license that gets the 5-day mail
            // stores 5, and 5 is not greater than 10, so the 10-day stage skips it.
            SchedulerAction.NotifyDaysRemaining(5);
            SchedulerAction.NotifyDaysRemaining(10);
            SchedulerAction.NotifyALTALIXHasExpired();
            SchedulerAction.NotifyALTALIXDaysRemaining();
        }

        /// <summary>
        /// Mails the customer admins of each MVO license returned for the given day count, unless a
        /// mail for this stage or a later one is already recorded. It then stores the day count as
        /// the new MailsSent marker.
        /// </summary>
        public static List<string> NotifyDaysRemaining(int daysremaining)
        {
            var licenses = LicenseAction.GetMVOLicensesWithDaysToExpire(daysremaining);

            List<string> res = new List<string>();

            foreach (var license in licenses)
            {
                var licenseAction = new LicenseAction(license);
                int? sent = licenseAction.GetProperty<int?>(MultiPropertyType.MailsSent);
                // Example with daysremaining = 5: a stored 10 passes (10 > 5), so the mails go out
                // and 5 is stored. On the next run the stored 5 fails the check, so the mails are
                // not sent again.
                if (!sent.HasValue || sent.Value > daysremaining)
                {
                    string link = ALTALIXSettings.MVOHardcodedRootUrl + "customeraccount";
                    foreach (var user in new CustomerAction(license.Customer_Id).GetAdmins())
                    {
                        MailAction.SendNotifyExpireEmail(user, (Applications)license.ApplicationId, link, daysremaining);
                        res.Add(user.Email + " " + ((Applications)license.ApplicationId).ToString());
                    }

                    // The marker is written only after every admin has been mailed. If a send
                    // throws, nothing is stored and the license is mailed again on a later run.
                    licenseAction.SetProperty(MultiPropertyType.MailsSent, daysremaining);
                }

            }

            return res;
        }

        /// <summary>
        /// Same flow as NotifyDaysRemaining with a fixed stage of 0 and the has-expired template.
        /// Any stored positive marker (5 or 10) passes the check, and 0 is stored afterwards.
        /// </summary>
        public static List<string> NotifyLicenseExpired()
        {
            int daysremaining = 0;
            var licenses = LicenseAction.GetMVOLicensesWithDaysToExpire(daysremaining);

            List<string> res = new List<string>();

            foreach (var license in licenses)
            {
                var licenseAction = new LicenseAction(license);
                int? sent = licenseAction.GetProperty<int?>(MultiPropertyType.MailsSent);
                if (!sent.HasValue || sent.Value > daysremaining)
                {
                    string link = ALTALIXSettings.MVOHardcodedRootUrl + "customeraccount";
                    foreach (var user in new CustomerAction(license.Customer_Id).GetAdmins())
                    {
                        MailAction.SendNotifyHasExpiredEmail(user, (Applications)license.ApplicationId, link);
                        res.Add(user.Email + " " + ((Applications)license.ApplicationId).ToString());
                    }

                    licenseAction.SetProperty(MultiPropertyType.MailsSent, daysremaining);
                }

            }

            return res;
        }

        /// <summary>
        /// Sends deletion warnings for the licenses returned for the given days-since-expiry value,
        /// but only for WAMVOA and MVOA licenses. Recipients are the license's non-admin users plus
        /// the customer's admins. This method does no MailsSent check of its own, and records
        /// dayssinceexpire as the marker.
        /// </summary>
        public static List<string> NotifyDeleteInNDaysFast(int dayssinceexpire)
        {
            var rEnt = CustomerAction.GetLicensesForNotifyDeleteFast(dayssinceexpire);

            List<string> res = new List<string>();

            foreach (var r in rEnt)
            {
                LicenseAction la = new LicenseAction(r.License_Id);

                if (r.ApplicationId == Applications.WAMVOA || r.ApplicationId == Applications.MVOA)
                {
                    var users = la.GetUsersNoAdmins().Concat(new CustomerAction(r.Customer_Id).GetAdmins());
                    var link = ALTALIXSettings.MVOHardcodedRootUrl + "customeraccount";

                    foreach (var user in users)
                    {
                        res.Add(user.Email + " " + r.ApplicationId.ToString());
                        MailAction.SendNotifyDeleteNDaysEmail(user, r.ApplicationId, link, 60 + dayssinceexpire);
                    }

                    la.SetProperty(MultiPropertyType.MailsSent, dayssinceexpire);
                }
            }

            return res;
        }

        /// <summary>
        /// Works like NotifyDeleteInNDaysFast with the value fixed at -59, sends the delete-today
        /// template, and stores -59.
        /// </summary>
        public static List<string> NotifyDeleteTodayFast()
        {
            var dayssinceexpire = -59;

            var rEnt = CustomerAction.GetLicensesForNotifyDeleteFast(dayssinceexpire);

            List<string> res = new List<string>();

            foreach (var r in rEnt)
            {
                LicenseAction la = new LicenseAction(r.License_Id);

                if (r.ApplicationId == Applications.WAMVOA || r.ApplicationId == Applications.MVOA)
                {
                    var users = la.GetUsersNoAdmins().Concat(new CustomerAction(r.Customer_Id).GetAdmins());
                    var link = ALTALIXSettings.MVOHardcodedRootUrl + "customeraccount";

                    foreach (var user in users)
                    {
                        res.Add(user.Email + " " + r.ApplicationId.ToString());
                        MailAction.SendNotifyDeleteTodayEmail(user, r.ApplicationId, link);
                    }

                    la.SetProperty(MultiPropertyType.MailsSent, dayssinceexpire);
                }
            }

            return res;
        }

        /// <summary>
        /// ALTALIX five-day reminder. The link points to the site's buysws page for the license's
        /// customer. It mails both the non-admin users and the admins, and stores 5 so the reminder
        /// is not repeated.
        /// </summary>
        public static List<string> NotifyALTALIXDaysRemaining()
        {
            List<string> res = new List<string>();
            var licenses = LicenseAction.GetALTALIXLicensesWithDaysToExpire(5);

            foreach (var license in licenses)
            {
                var licenseAction = new LicenseAction(license);
                var link = OnlineBase.Settings.GetSiteRoot() + "/account/buysws?customerid=" + license.Customer_Id;

                int? sent = licenseAction.GetProperty<int?>(MultiPropertyType.MailsSent);
                if (!sent.HasValue || sent.Value > 5)
                {
                    var users = licenseAction.GetUsersNoAdmins().Concat(new CustomerAction(license.Customer_Id).GetAdmins());

                    foreach (var user in users)
                    {
                        res.Add(user.Email);
                        MailAction.SendExpireInFiveDaysMail(user, link);
                    }

                    licenseAction.SetProperty(MultiPropertyType.MailsSent, 5);
                }
            }

            return res;
        }

        /// <summary>
        /// ALTALIX expiry notice. Unlike the five-day reminder, only the customer's admins are
        /// mailed. Any stored marker above 0 passes the check, and 0 is stored afterwards.
        /// </summary>
        public static List<string> NotifyALTALIXHasExpired()
        {
            var licenses = LicenseAction.GetALTALIXLicensesWithDaysToExpire(0);
            List<string> res = new List<string>();

            foreach (var license in licenses)
            {
                var licenseAction = new LicenseAction(license);
                var link = OnlineBase.Settings.GetSiteRoot() + "/account/buysws?customerid=" + license.Customer_Id;

                int? sent = licenseAction.GetProperty<int?>(MultiPropertyType.MailsSent);
                if (!sent.HasValue || sent.Value > 0)
                {
                    var users = new CustomerAction(license.Customer_Id).GetAdmins();

                    foreach (var user in users)
                    {
                        res.Add(user.Email);
                        MailAction.SendAccountDisabledMail(user, link);
                    }

                    licenseAction.SetProperty(MultiPropertyType.MailsSent, 0);
                }
            }

            return res;
        }

        public override bool CanRun()
        {
            return (ALTALIXBase.ALTALIXSettings.GetDataCenter() == EDatacenter.Local);
        }
    }
}
