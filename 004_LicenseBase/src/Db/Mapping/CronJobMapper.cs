using DapperExtensions.Mapper;
using PelviLin.CronJob;

namespace LicenseBase.Db.Mapping
{
    /// <summary>
    /// The lock row's Id is the Id of the run it locks, so it is assigned, not generated: an
    /// identity key would drop it on insert and the lock would never hold.
    /// </summary>
    public class CronJobRunningMapper : ClassMapper<CronJobRunning>
    {
        public CronJobRunningMapper()
        {
            Table("CronJobRunning");
            Map(x => x.Id).Column("Id").Key(KeyType.Assigned);
            AutoMap();
        }
    }
}
