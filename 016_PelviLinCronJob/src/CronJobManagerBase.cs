/*
 * Runs registered CronJob instances on their intervals, using an ICronJobDb store to coordinate.
 * RunJobs holds a mutex, finds each job's latest due slot from the stored run records and hands
 * due jobs to SafeRun. SafeRun takes a per-run lock record, clears hung locks, runs the job
 * between the hook methods and saves the new run time. An optional timer sends an HTTP GET to a
 * tick URL at randomized spacing. Only one manager may exist per process.
 */
using System;
using System.Linq;
using System.IO;
using System.Net;
using System.Collections.Generic;
using System.Timers;
using System.Threading;

namespace PelviLin.CronJob
{
    public class CronJobManagerBase
    {
        public enum ExceptionContext { Timer, JobRun, Internal, cjexc_ServerTask };
        public class HangingJob : Exception { public HangingJob(string name) :base(name) { } }

        /// <summary>
        /// Set by the constructor; a second construction throws, so GetInstance returns the first
        /// manager.
        /// </summary>
        private static CronJobManagerBase TheOneAndOnly;

        protected Mutex Running;
        protected int TickIntervalInMin;
        protected string TickUrl;
        protected System.Timers.Timer JobTimer;
        protected ICronJobDb Db;
        protected readonly IList<CronJob> jobs = new List<CronJob>();

        
        public CronJobManagerBase(ICronJobDb db)
        {
            if (TheOneAndOnly != null) throw new Exception("There can be only one CronJobManager");
            TheOneAndOnly = this;

            this.Db = db;
            this.Running = new Mutex();
        }

        static public CronJobManagerBase GetInstance()
        {
            return TheOneAndOnly;
        }
                                

        public void AddJob(CronJob job)
        {
            jobs.Add(job);
        }

        public void RemoveJob(Type type)
        {
            // Only the first job whose runtime type equals type exactly is removed; returning
            // right after Remove keeps the loop from enumerating the list it changed.
            foreach (var job in jobs)
            {
                if (job.GetType() == type)
                {
                    jobs.Remove(job);
                    return;
                }
            }
        }


        public void InitializeAutoTick(string tickurl, int intervalinmin)
        {
            TickUrl = tickurl;
            TickIntervalInMin = intervalinmin;

            // Minutes to milliseconds: an interval of 5 gives 300000 ms; AutoReset keeps it
            // firing.
            JobTimer = new System.Timers.Timer(60000 * TickIntervalInMin);//ms
            JobTimer.AutoReset = true;
            JobTimer.Elapsed += new ElapsedEventHandler(TheOneAndOnly.TimerEvent);
            JobTimer.Start();
        }

        public virtual void OnException(Exception e, ExceptionContext context, CronJob job)
        {
        }
        public virtual void OnStartJob(CronJob job)
        {
        }
        public virtual void OnEndJob(CronJob job, TimeSpan duration)
        {
        }

        public void SafeRun(CronJob job, CronJobRun lastrun)
        {
            try
            {
                // A null from CreateCronJobRunning is taken to mean the lock is already held, so
                // the existing record is read and checked for age.
                var running = lastrun.Id.HasValue ? Db.CreateCronJobRunning(lastrun.Id.Value) : null;
                if (running == null)
                {
                    running = Db.GetCronJobRuning(lastrun.Id.Value);
                    if (running == null)
                    {
                        OnException(new Exception("Unable to start cronjob: " + job.Name), ExceptionContext.Internal, job);
                        return;
                    }
                    // A lock counts as hung after half the job's interval, capped at six hours: a
                    // one-hour job hangs after 30 minutes, a daily job after six hours. A null
                    // Running makes the lifted comparison false, so the call returns without
                    // running.
                    var hangingtimeout = TimeSpan.FromTicks(job.Interval.Ticks / 2); if (hangingtimeout > TimeSpan.FromHours(6)) hangingtimeout = TimeSpan.FromHours(6);
                    if (running.Running < DateTime.UtcNow - hangingtimeout)
                    {
                        OnException(new HangingJob(job.Name), ExceptionContext.JobRun,job);
                        // The stale lock is dropped and taken again, so this call runs the job itself.
                        Db.RemoveCronJobRunning(running.Id); //we continue after this
                        if (Db.CreateCronJobRunning(lastrun.Id.Value) == null)
                            return;
                    }
                    else return;
                }

                var sw = DateTime.UtcNow;

                this.OnStartJob(job);
                job.Run();
                this.OnEndJob(job, DateTime.UtcNow - sw);
                
                //ensure lastrun gets updated
                lastrun.LastRun = DateTime.UtcNow;
                // Saving the run time only after Run succeeds means a failing job keeps its old
                // LastRun and is due again on a later pass.
                Db.UpdateCronJobRun(lastrun);
            }
            catch (Exception e)
            {
                OnException(e, ExceptionContext.JobRun, job);
                //ensure we can reuse again
            }
            // Reached after success or a job exception, so the lock is released either way; the
            // early returns above skip this because this call never took the lock.
            try
            {
                Db.RemoveCronJobRunning(lastrun.Id.Value);
            }
            catch (Exception e)
            {
                OnException(e, ExceptionContext.Internal, job);
            }
        }

        public void TimerEvent(object source, ElapsedEventArgs e)
        {
            try
            {

                //some jitter to avoid requests from same ip at ticktime
                var jitter = TickIntervalInMin / 4;// maxdelay: 1/4 of tickrate
                // Integer division: a 10-minute tick gives jitter 2, and Random.Next(-2, 2) yields
                // -2 to 1, so the next wait is 8 to 11 minutes; ticks under 4 minutes get no
                // jitter.
                var randomdelayinmin = jitter > 0 ? new Random().Next(-jitter, jitter) : 0;
                JobTimer.Interval = (60000 * (TickIntervalInMin + randomdelayinmin));

                var request = (HttpWebRequest)WebRequest.Create(TickUrl);
                // 30-minute timeout; the body is read to the end and discarded.
                request.Timeout = 1800000;
                request.Method = "GET";
                request.ContentLength = 0;

                using (Stream responseStream = request.GetResponse().GetResponseStream())
                {
                    using (StreamReader reader = new StreamReader(responseStream))
                    {
                        var s = reader.ReadToEnd();
                    }
                }
            }
            catch (WebException x) { throw new Exception("Cronjob tick exception", x); }
            catch (Exception x)
            {
                OnException(x, ExceptionContext.Timer, null);
            }
        }
        public virtual void RunJobs()
        {
            // Waits up to five seconds for the mutex and skips this pass if another call still
            // holds it.
            if (!Running.WaitOne(5000))// we already run?
                return;

            // Tracks the job being handled so an exception can be reported against it.
            CronJob job = null;
            try
            {
                var jobruns = Db.GetAllCronJobRun();
                foreach (var x in jobs)
                {
                    if (!x.CanRun())//canrun check is before we even look at jobruns
                        continue;
                    job = x;
                    var jobrun = jobruns == null ? null : jobruns.FirstOrDefault(q => q.Name == x.Name);
                    if (jobrun == null)
                    {
                        jobrun = new CronJobRun() { Name = x.Name, LastRun = x.LastRun };
                        Db.UpdateCronJobRun(jobrun);
                    }

                    // Steps from the job's anchor by Interval past the stored LastRun, then back
                    // one, giving the latest slot at or before it: anchor 00:00, interval 1h,
                    // stored 03:20 gives 03:00, and the job runs once 04:00 has passed.
                    DateTime next = x.LastRun;
                    while (next <= jobrun.LastRun)
                    {
                        next += x.Interval;
                    }
                    next -= x.Interval;

                    // since this method is quite fast (and get called virtually every minute) 
                    // we cant afford to use ticks in our round off operations, so we use some fuzzy testing
                    if ((next + x.Interval) <= DateTime.UtcNow)
                    {
                        x.LastRun = next;
                        SafeRun(x, jobrun);
                    }
                }
            }
            catch (Exception x)
            {
                OnException(x, ExceptionContext.Internal, job);
            }
            finally
            {
                Running.ReleaseMutex();
            }
        }

        public bool IsRunning()
        {
            // Reports whether the mutex is held by trying a 1 ms acquire and releasing it at once
            // on success.
            if (Running.WaitOne(1))
            {
                Running.ReleaseMutex();
                return false;
            }
            return true;
        }
        public CronJob GetJobByName(string jobname)
        {
            return jobs.FirstOrDefault(x => x.Name == jobname);
        }

        /// <summary>
        /// Runs a job at once regardless of its schedule and without taking the Running mutex;
        /// always returns true.
        /// </summary>
        public bool RunJob(CronJob job)
        {
            var jobruns = Db.GetAllCronJobRun();

            var jobrun = jobruns == null ? null : jobruns.FirstOrDefault(q => q.Name == job.Name);
            if (jobrun == null)
            {
                jobrun = new CronJobRun() { Name = job.Name, LastRun = job.LastRun };
                Db.UpdateCronJobRun(jobrun);
            }

            job.LastRun = DateTime.UtcNow;
            SafeRun(job, jobrun);
            return true;
        }
    }
}
