/*
 * Registers scheduled jobs with the shared cron job manager, first those of the base modules and
 * then this workspace's refresh-token cleanup, log cleanup and scheduler jobs.
 */
using LicenseBase.App_Start;
using PelviLin.CronJob;
using SharedWorkspace.App_Start;
using SharedWorkspace.Auth;
using SharedWorkspace.CronJobs;
using SharedWorkspace.Db;
using StorageBase.App_Start;

namespace SharedWorkspace.App_Start
{
    public static class CronJobSetup
    {
        public static void Setup()
        {
            // Without a manager instance, no job is registered at all.
            if(CronJobManagerBase.GetInstance() == null) return;

            //Base stuff
            LicenseBase.App_Start.CronJobSetup.Setup();
            StorageBase.App_Start.CronjobSetup.Setup();
            WorkServer.App_Start.CronJobSetup.Setup();

            CronJobManagerBase.GetInstance().AddJob(new SWRefreshTokensCleanup());
            CronJobManagerBase.GetInstance().AddJob(new Log4NetCleanup());
            CronJobManagerBase.GetInstance().AddJob(new SchedulerAction());
        }
    }
}
