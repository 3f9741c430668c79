using System;
using System.Collections.Generic;
using System.Linq;
using LicenseBase.Db;
using LicenseBase.Db.Action;
using LicenseBase.Db.Model;
using PelviLin.CronJob;
using OnlineBase;
using ALTALIXBase;
using StorageBase.Db;
using StorageBase.Db.Action;
using StorageBase.Db.Model;

namespace SharedWorkspace.CronJobs
{
    public class SchedulerAction : CronJob
    {
        public SchedulerAction()
            : base("HideFilesOnExpiredAccount", new TimeSpan(1, 0, 0, 0), new DateTime(2015, 1, 1, 6, 0, 0))
        {}

        public override void Run()
        {
            HideFilesOnExpiredAccountFast();
            DisableFilesOnExpiredAccountFast();
        }

        public static List<string> HideFilesOnExpiredAccountFast(bool move = true)
        {
            IEnumerable<CustomerWithLicense> customers = CustomerAction.GetCustomersForFileDeleteFast();

            List<string> ret = new List<string>();

            foreach (var customer in customers)
            {
                ret.Add("");
                ret.Add("Customer: " + customer.Name + " ID: " + customer.Customer_Id);

                foreach (var license in new CustomerAction(customer.Customer_Id).GetLicenses())
                {
                    ret.Add("License: " + license.Key + " ApplicationId: " + license.ApplicationId + " ExpireDate: " +
                            license.ExpireDate);
                }

                foreach (var user in LicenseContext.Current.GetUsersByCustomer(customer.Customer_Id))
                {
                    Log.Info("CronJob delete files " + user.Email);
                    ret.Add("\tUser: " + user.Email);

                    StorageContext.Current.GetNonMindmapFilesByUser(user.Id);
                    foreach (
                        File file in
                        StorageContext.Current.GetOldestModifyDateMindmapsByUser(user.Id, 3)
                                      .Union(StorageContext.Current.GetNonMindmapFilesByUser(user.Id)))
                    {
                        ret.Add("\t\tFile: " + file.Name);

                        if (move)
                            new FileAction(file).Delete(true);
                    }
                }
                if (move)
                {
                    new CustomerAction(customer.Customer_Id).UpdateNotified(CustomerNotifiedState.Deleted);
                }
            }
            return ret;
        }

        public static List<string> DisableFilesOnExpiredAccountFast(bool disable = true)
        {
            IEnumerable<CustomerWithLicense> customers = CustomerAction.GetCustomersForFileDisableFast();

            List<string> ret = new List<string>();

            foreach (var customer in customers)
            {
                ret.Add("");
                ret.Add("Customer: " + customer.Name + " ID: " + customer.Customer_Id);

                foreach (var license in new CustomerAction(customer.Customer_Id).GetLicenses())
                {
                    ret.Add("License: " + license.Key + " ApplicationId: " + license.ApplicationId + " ExpireDate: " +
                            license.ExpireDate);
                }

                foreach (var user in LicenseContext.Current.GetUsersByCustomer(customer.Customer_Id))
                {
                    Log.Info("CronJob disable files " + user.Email);
                    ret.Add("\tUser: " + user.Email);

                    StorageContext.Current.GetNonMindmapFilesByUser(user.Id);
                    foreach (
                        File file in
                        StorageContext.Current.GetOldestModifyDateMindmapsByUser(user.Id, 3)
                                      .Union(StorageContext.Current.GetNonMindmapFilesByUser(user.Id)))
                    {
                        ret.Add("\t\tFile: " + file.Name);

                        if (disable)
                            new FileAction(file).DisableFile();
                    }
                }
                if (disable)
                {
                    new CustomerAction(customer.Customer_Id).UpdateNotified(CustomerNotifiedState.Disabled);
                }
            }
            return ret;
        }

        public override bool CanRun()
        {
            // WS2 1.5 only code !
            return ALTALIXSettings.GetDataCenter() == EDatacenter.S3;
        }
    }
}
