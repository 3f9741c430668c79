/*
 * Stored run record: job name, optional store id and last run time.
 */
namespace PelviLin.CronJob
{
    public class CronJobRun
    {
        public virtual int? Id {get; set;}
        public virtual string Name { get; set; }
        public virtual System.DateTime LastRun { get; set; }
    }
}
