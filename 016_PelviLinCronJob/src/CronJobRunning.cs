/*
 * Per-run lock record; SafeRun compares Running against a timeout to detect hung runs.
 */
using System;
namespace PelviLin.CronJob
{
    public class CronJobRunning
    {
        public virtual int Id { get; set; }
        public virtual DateTime? Running { get; set; }
    }
}
