/*
 * Runs registered jobs on their intervals, guarded twice: an in-process Mutex allows one RunJobs
 * pass at a time, and a per-record database "running" marker stops overlapping runs across
 * processes. RunJobs finds each job's latest slot and passes due jobs to SafeRun, which claims the
 * marker, runs the job, stores the run time and clears the marker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.IO;
using System.Threading;
using System.Timers;

namespace PelviLin.CronJob
{
	public class CronJobManagerBase
	{
		public enum ExceptionContext
		{
			Timer,
			JobRun,
			Internal
		}

		private readonly IList<CronJob> jobs = new List<CronJob>();
		private static CronJobManagerBase TheOneAndOnly = null;
		private Mutex Running;
		private int TickIntervalInMin;
		private string TickUrl;
		private System.Timers.Timer JobTimer;
		private ICronJobDb Db;

		/// <summary>
		/// A second construction throws, and GetInstance returns null until the first instance
		/// exists.
		/// </summary>
		public CronJobManagerBase (ICronJobDb db)
		{
			if (TheOneAndOnly != null)
				throw new Exception ("There can be only one CronJobManager");
			TheOneAndOnly = this;
			Db = db;
			Running = new Mutex ();
		}

		static public CronJobManagerBase GetInstance()
		{
			return TheOneAndOnly;
		}

		public void AddJob (CronJob job)
		{
			jobs.Add (job);
		}

		public void InitializeAutoTick (string tickurl, int intervalinmin)
		{
			TickUrl = tickurl;
			TickIntervalInMin = intervalinmin;

			JobTimer = new System.Timers.Timer (60000*TickIntervalInMin);
			JobTimer.AutoReset = true;
			JobTimer.Elapsed += new ElapsedEventHandler (TheOneAndOnly.TimerEvent);
			JobTimer.Start ();
		}

		public virtual void OnException (Exception e, ExceptionContext context, CronJob job)
		{
		}

		public virtual void OnStartJob (CronJob job)
		{
		}

		public virtual void OnEndJob (CronJob job, TimeSpan duration)
		{
		}

		public class HangingJob : Exception
		{
			public HangingJob (string name) : base (name)
			{
			}
		}

		public void SafeRun (CronJob job, CronJobRun lastrun)
		{
			try {

				// A null result means the marker could not be claimed, so the existing marker is
				// checked for staleness; the early returns also skip the final removal, leaving
				// that marker in place.
				var running = Db.CreateCronJobRunning (lastrun.Id.Value);
				if (running == null) {
					// Apparently an process existed already, check hanging.
					running = Db.GetCronJobRuning (lastrun.Id.Value);
					if (running == null) {
						OnException (new Exception ("Unable to start cronjob: " + job.Name), ExceptionContext.Internal, job);
						return;
					}

					// A run is considered hanging after half the interval
					var maxTime = new TimeSpan (job.Interval.Ticks / 2);

					// And not more than 6 hours
					if (maxTime > TimeSpan.FromHours (6))
						maxTime = TimeSpan.FromHours (6);
					// A marker older than half the interval, capped at six hours, counts as
					// hanging: 30 minutes for a 1-hour job, 6 hours for a 24-hour job. It is
					// reported and removed, and the claim is retried once.
					if (running.Running < (DateTime.UtcNow - maxTime)) {
						// We got a winner
						OnException (new HangingJob (job.Name), ExceptionContext.JobRun, job);
						Db.RemoveCronJobRunning (running.Id);
						if (Db.CreateCronJobRunning (lastrun.Id.Value) == null)
							return;
					} else
						return;

				}

				DateTime time = DateTime.UtcNow;
				OnStartJob(job);
				job.Run ();
				OnEndJob (job, DateTime.UtcNow - time);
				// The stored time advances only when Run returns, so a job that throws stays due
				// on the next pass.
				lastrun.LastRun = DateTime.UtcNow;
				Db.UpdateCronJobRun (lastrun);

			} catch (Exception e) {
				OnException (e, ExceptionContext.JobRun, job);
			}
			// Reached after a successful run or a caught failure, so the marker is cleared either
			// way.
			try {
				Db.RemoveCronJobRunning (lastrun.Id.Value);
			} catch (Exception e) {
				OnException (e, ExceptionContext.Internal, job);
			}
		}

		public void TimerEvent (object source, ElapsedEventArgs e)
		{
			try {
				// Slightly randomize the each timer repetition with 25%
				int randomint = TickIntervalInMin/4;
				// Next's upper bound is exclusive: with 20 minutes, randomint is 5 and the next
				// interval is 15 to 24 minutes; below 4 minutes there is no jitter.
				int random = randomint > 0 ? (new System.Random ()).Next (-randomint, randomint) : 0;

				JobTimer.Interval = 60000* (TickIntervalInMin + random);

				// Simulate a browser client
				HttpWebRequest request = (HttpWebRequest)WebRequest.Create (TickUrl);
				request.Timeout = 30*60*1000; // 30 minutes
				request.Method = "GET";
				request.ContentLength = 0;
					
				using (HttpWebResponse response = (HttpWebResponse)request.GetResponse ()) {
					using (Stream stream = response.GetResponseStream ()) {
						using (StreamReader reader = new StreamReader (stream)) {
							string data = reader.ReadToEnd ();
						}
					}
				}
			} catch(WebException e2) {
				throw new Exception ("Cronjob tick exception", e2);
			} catch (Exception e2) {
				OnException (e2, ExceptionContext.Timer, null);
			}
		}

		public virtual void RunJobs ()
		{
			// Make sure only one thread runs these jobs
			if (!Running.WaitOne (5000)) // Enough time for the Timed event to finish
				return;
			CronJob someJob = null;
			try {
				var cronjobruns = Db.GetAllCronJobRun ();
					
				foreach (var job in jobs) {
					if (!job.CanRun ()) // Retest
						continue;
					someJob = job;

					// Find last run
					var run = cronjobruns.FirstOrDefault (x => x.Name == job.Name);
					if (run == null) {
						// First run
						run = new CronJobRun () {
							Name = job.Name,
							LastRun = job.LastRun
						};

						Db.UpdateCronJobRun (run);
					}

					// Steps from the job's anchor by whole intervals to the latest slot not after
					// the stored run; the job is due once the following slot has passed. With
					// anchor 00:00, a 1-hour interval and a stored run at 02:30, next is 02:00 and
					// the job runs from 03:00, keeping 02:00 as its new anchor.
					DateTime next = job.LastRun;
					while (next <= run.LastRun) {
						next = next + job.Interval;
					}
					next = next - job.Interval;

					// Now check if it is due
					if (next + job.Interval <= DateTime.UtcNow) {
						job.LastRun = next;
						SafeRun (job, run);
					}
				}
			} catch (Exception e) {
				OnException (e, ExceptionContext.Internal, someJob);
			} finally {
				Running.ReleaseMutex ();
			}
		}

		/// <summary>
		/// Mutex is re-entrant, so only another thread holding it makes this return true.
		/// </summary>
		public bool IsRunning ()
		{
			if (Running.WaitOne (1)) {
				Running.ReleaseMutex ();
				return false;
			}
			return true;
		}
	}
}
