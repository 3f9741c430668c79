/*
 * Has a one-day interval and an empty Run; DeleteUsers deletes disabled users and terminates a
 * customer once its last user is gone.
 */
using LicenseBase.Db.Action;
using LicenseBase.Db.Model;
using PelviLin.CronJob;
using System;

namespace LicenseBase.Cronjobs
{
    public class DeleteDisabledUsers : PelviLin.CronJob.CronJob
    {
        public DeleteDisabledUsers() : base("DeleteDisabledUsers", new TimeSpan(1, 0, 0, 0), new DateTime(2018, 1, 1, 6, 0, 0)) { }

        public override void Run()
        {
        }

        public void DeleteUsers()
        {
            var deletableUsers = UserAction.GetDisabledUsers(60);
            foreach(var user in deletableUsers)
            {
                // The customer is loaded before the user is deleted, so termination happens only
                // when the count is zero after this deletion.
                var customer = CustomerAction.Get(user.Customer_Id);
                new UserAction(user).Delete(true);
                if(new CustomerAction(customer).GetUserCount() == 0)
                {
                    new CustomerAction(customer).Terminate();
                }
            }
        }
    }
}
