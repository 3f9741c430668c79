/*
 * Runs cron jobs with CronJobDb as storage, logs each job's start, end and errors, and also
 * forwards every exception to Elmah.
 */
using System;
using PelviLin.CronJob;
using OnlineBase;

namespace LicenseBase.CronJob
{
    public class CronJobManager : CronJobManagerBase
    {
        public CronJobManager()
            : base(new LicenseBase.CronJob.CronJobDb())
        {
        }

        public override void OnException(Exception e, ExceptionContext context, PelviLin.CronJob.CronJob job)
        {
            // The job can be null, in which case only Elmah records the exception.
            if (job != null)
            {
                Log.Error("Error in cronjob: " + job.Name + ", " + e.Message, job);
            }

            ElmahEx.Log(e);
        }

        public override void OnStartJob(PelviLin.CronJob.CronJob job)
        {
            Log.Info("Starting cronjob: " + job.Name, job);
        }

        public override void OnEndJob(PelviLin.CronJob.CronJob job, TimeSpan duration)
        {
            // The hh format drops whole days: a run of 26 hours logs as 02:00:00.
            Log.Info("Succeeded cronjob: " + job.Name + " ( hh:mm:ss = " + duration.ToString(@"hh\:mm\:ss") + " )", job);
        }
    }
}
