/*
 * Stored records: CronJobRun keeps a job's last completed run by name, and CronJobRunning marks a
 * run in progress.
 */
using System;

namespace PelviLin.CronJob
{
	public class CronJobRun
	{
		public virtual int? Id {
			get;
			set;
		}

		public virtual string Name {
			get;
			set;
		}

		public virtual DateTime LastRun {
			get;
			set;
		}
	}

	public class CronJobRunning
	{
		public virtual int Id {
			get;
			set;
		}

		public virtual DateTime Running {
			get;
			set;
		}
	}
}
