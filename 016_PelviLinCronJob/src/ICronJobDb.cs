/*
 * Storage for job run records and per-run lock records, which the manager addresses by run id.
 */
using System.Collections.Generic;

namespace PelviLin.CronJob
{
    public interface ICronJobDb
    {
        void UpdateCronJobRun(CronJobRun cronjobrun);
        IList<CronJobRun> GetAllCronJobRun();

        CronJobRunning GetCronJobRuning(int id);
        CronJobRunning CreateCronJobRunning(int id);
        void RemoveCronJobRunning(int id);
    }
}
