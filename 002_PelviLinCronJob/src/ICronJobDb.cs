/*
 * Storage used by the manager; a null from CreateCronJobRunning is treated as an existing running
 * marker.
 */
namespace PelviLin.CronJob
{
	public interface ICronJobDb
    {
        void UpdateCronJobRun(CronJobRun cronjobrun);

        System.Collections.Generic.IList<CronJobRun> GetAllCronJobRun();

        CronJobRunning GetCronJobRuning(int id);

        CronJobRunning CreateCronJobRunning(int id);

        void RemoveCronJobRunning(int id);
    }
}
