using System;
using LicenseBase.Security;
using PelviLin.CronJob;

namespace SharedWorkspace.CronJobs
{
    public class AdCronJob : CronJob
    {
        public AdCronJob()
            : base("ActiveDirectorySync", new TimeSpan(1, 0, 0, 0), new DateTime(2015, 1, 1, 4, 0, 0))
        {}

        public override void Run()
        {
            var sync = new AdSync();
            if (!sync.IsValid()) return;

            sync.Sync();
        }
    }
}
