/*
 * Registers two scheduled jobs with the shared cron job manager instance when Setup runs, while
 * Start is an empty startup hook that does nothing.
 */
using LicenseBase.Db.Action;
using PelviLin.CronJob;
using System.Web;

namespace LicenseBase.App_Start {
    public class AppStart {
        public static void Start() {
        }
    }

    public static class CronJobSetup {
        public static void Setup() {
            CronJobManagerBase.GetInstance().AddJob(new SchedulerAction());
            CronJobManagerBase.GetInstance().AddJob(new LicenseBase.Cronjobs.DeleteInactiveExpiredUsers());
        }
    }
}
