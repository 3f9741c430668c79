/*
 * Base for a scheduled job: a name, a repeat interval and an anchor time from which the manager
 * counts due slots. Subclasses implement Run and may override CanRun.
 */
using System;

namespace PelviLin.CronJob
{
	public abstract class CronJob
	{
		public string Name { get; protected set; }
		public DateTime LastRun { get; set; }
		public TimeSpan Interval { get; set; }

		public CronJob (string name, TimeSpan interval, DateTime? firstRun = null)
		{
			Name = name;
			if (!firstRun.HasValue)
				firstRun = new DateTime (2015, 1, 1);
			LastRun = firstRun.Value;
			LastRun.ToLocalTime();
			Interval = interval;
		}

		public virtual bool CanRun()
		{
			return true;
		}

		public abstract void Run ();
	}
}
