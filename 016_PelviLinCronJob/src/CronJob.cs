/*
 * Base for scheduled jobs: subclasses supply Run and may veto a pass through CanRun, while the
 * name, interval and LastRun anchor drive scheduling.
 */
using System;
namespace PelviLin.CronJob
{
    public abstract class CronJob
    {
        public string Name { get; protected set; }

        public CronJob(string name, TimeSpan interval, DateTime? firstRun = null)
        {
            this.Name = name;
            this.LastRun = firstRun ?? new DateTime(2015, 01, 01);
            LastRun.ToLocalTime();
            this.Interval = interval;
        }

        public DateTime LastRun { get; set; }
        public TimeSpan Interval { get; set; }

        public abstract void Run();
        public virtual bool CanRun() { return true; }
    }
}
