/*
 * Defines two daily cron jobs, one per datacenter, that differ only in name, start hour and the
 * datacenter that lets them run. Each CanRun returns true only on an Azure production server whose
 * datacenter matches the job's own.
 */
namespace StorageBase.CronJobs {

  using PelviLin.CronJob;

  using OnlineBase;

  using ALTALIXBase;

  using System;

  public abstract class BackupAzureStorage : CronJob {

    /// <summary>
    /// Passes a one-day interval and a start time whose hour is the given one, so subclasses supply
    /// only a name and an hour.
    /// </summary>
    public BackupAzureStorage(string name, int hour)
      : base(name, TimeSpan.FromDays(1), new DateTime(2015, 1, 1, hour, 0, 0)) {
    }
  }

  public class BackupAzureStorageUS : BackupAzureStorage {

    public BackupAzureStorageUS()
      : base("BackupAzureStorageUS", 8) {
    }

    public override void Run() {
    }

    /// <summary>
    /// All three checks must pass; the datacenter is compared only after the Azure and production
    /// checks succeed.
    /// </summary>
    public override bool CanRun() {
      if (!Settings.IsAzureServer()) {
        return false;
      }

      if (!ALTALIXSettings.IsProductionServer()) {
        return false;
      }

      return ALTALIXSettings.GetDataCenter() == EDatacenter.US;
    }
  }

  public class BackupAzureStorageEU : BackupAzureStorage {

    public BackupAzureStorageEU()
      : base("BackupAzureStorageEU", 23) {
    }

    public override void Run() {
    }

    public override bool CanRun() {
      if (!Settings.IsAzureServer()) {
        return false;
      }

      if (!ALTALIXSettings.IsProductionServer()) {
        return false;
      }

      return ALTALIXSettings.GetDataCenter() == EDatacenter.EU;
    }
  }
}
