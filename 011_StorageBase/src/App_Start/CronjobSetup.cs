/*
 * Registers the US and EU storage backup jobs with the cron job manager instance returned by
 * CronJobManagerBase.GetInstance().
 */
using PelviLin.CronJob;
using StorageBase.CronJobs;

namespace StorageBase.App_Start
{
    public static class CronjobSetup
    {
        public static void Setup()
        {
            CronJobManagerBase.GetInstance().AddJob(new BackupAzureStorageUS());
            CronJobManagerBase.GetInstance().AddJob(new BackupAzureStorageEU());
        }
    }
}
