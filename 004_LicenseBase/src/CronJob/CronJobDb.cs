/*
 * Persists cron job bookkeeping through DapperExtensions. Run records are upserted, and a
 * CronJobRunning row keyed by job id acts as a lock that CreateCronJobRunning claims and
 * RemoveCronJobRunning releases.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DapperExtensions;
using LicenseBase.Db;
using PelviLin.CronJob;
using OnlineBase;

namespace LicenseBase.CronJob
{
    public class CronJobDb : ICronJobDb
    {
        public void UpdateCronJobRun(CronJobRun cronjobrun)
        {
            // Update returns false when no row matched, so a run record seen for the first time is
            // inserted instead.
            if (!LicenseContext.Current.Connection.Update(cronjobrun))
            {
                LicenseContext.Current.Connection.Insert(cronjobrun);
            }
        }

        public IList<CronJobRun> GetAllCronJobRun()
        {
            // Copies the query result into a List to satisfy the IList return type.
            return LicenseContext.Current.Connection.GetList<CronJobRun>().Aggregate(new List<CronJobRun>(),
                    (list, x) =>
                    {
                        list.Add(x);
                        return list;
                    });
        }

        public CronJobRunning GetCronJobRuning(int id)
        {
            return LicenseContext.Current.Connection.Get<CronJobRunning>(id);
        }

        public CronJobRunning CreateCronJobRunning(int id)
        {
            Log.Debug("Create running cronjob: " + id);
            try
            {
                // A successful insert claims the job. Any exception from the insert, such as an
                // existing row with this id, is logged as already running and returns null to the
                // caller.
                var create = new CronJobRunning { Id = id, Running = DateTime.UtcNow };
                LicenseContext.Current.Connection.Insert(create);
                Log.Debug("Create running cronjob suceeded: " + id);
                return create;
            }
            catch (Exception)
            {
                Log.Debug("Create running cronjob failed, (already running): " + id);
                return null;
            }
        }

        public void RemoveCronJobRunning(int id)
        {
            Log.Debug("Remove running cronjob: " + id);
            var remove = new CronJobRunning { Id = id, Running = DateTime.UtcNow };
            LicenseContext.Current.Connection.Delete(remove);
        }
    }
}
