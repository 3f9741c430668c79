/*
 * Has a one-day interval and an empty Run; DeleteAccounts terminates every customer returned by
 * GetDeletableALTALIXCustomers, one CustomerAction per account.
 */
using LicenseBase.Db.Action;
using PelviLin.CronJob;
using System;

namespace LicenseBase.Cronjobs
{
    public class DeleteExpiredALTALIXAccounts : PelviLin.CronJob.CronJob
    {
        public DeleteExpiredALTALIXAccounts() : base("DeleteExpiredALTALIXAccounts", new TimeSpan(1, 0, 0, 0), new DateTime(2018, 1, 1, 6, 0, 0)) { }

        public override void Run()
        {
        }

        public void DeleteAccounts()
        {
            var accounts = CustomerAction.GetDeletableALTALIXCustomers();

            foreach (var acc in accounts)
                new CustomerAction(acc).Terminate();
        }
    }
}
