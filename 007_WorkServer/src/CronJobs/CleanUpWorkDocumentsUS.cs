/*
 * Runs the daily document cleanup for the US East data center at hour 10. It loads all work units
 * and OpenDocument rows from the storage database and narrows them to the USEast work units and
 * their records. It then runs the three inherited cleanup steps on them.
 */
using PelviLin.CronJob;
using OnlineBase;
using StorageBase.Db.Action;
using StorageBase.Db.Cache;
using StorageBase.Db.LazyLoad;
using StorageBase.Db.Model;
using ALTALIXBase;
using System.Collections.Generic;
using System.Linq;
using WorkServer.Db;
using WorkServer.Db.Action;
using WorkServer.Db.Model;
using LicenseBase.Db.Action;
using StorageBase.Db;
using DapperExtensions;

namespace WorkServer.CronJobs
{
    class CleanUpWorkDocumentsUS : CleanUpWorkDocuments
    {
        public CleanUpWorkDocumentsUS() : base("CleanUpWorkDocuments_US_East", 10)
        {
            
        }

        public override void Run()
        {
            IEnumerable<StorageBase.Db.Model.WorkUnit> workunits = StorageContext.Current.Connection.GetList<StorageBase.Db.Model.WorkUnit>();
            List<StorageBase.Db.Model.WorkUnit> workUnitUSList = workunits.Where(u => u.DataCenter==EDatacenter.USEast).ToList();

            IEnumerable<StorageBase.Db.Model.OpenDocument> allopendocs = StorageContext.Current.Connection.GetList<StorageBase.Db.Model.OpenDocument>();
            // A record is kept only if its WorkUnit_Id matches a US East work unit; Any scans that
            // list for each record.
            List<StorageBase.Db.Model.OpenDocument> opendocs = allopendocs.Where(d 
                => (workUnitUSList.Any(w => w.Id == d.WorkUnit_Id))).ToList();
            CleanInactiveDocuments(opendocs);
            CleanDanglingDocuments(workUnitUSList);
            CleanStorage(workUnitUSList);
        }

        public override bool CanRun()
        {
            // Runs only where the configured data center is USEast; this job has no IsAzureServer
            // check.
            return ALTALIXBase.ALTALIXSettings.GetDataCenter() == EDatacenter.USEast;
        }
    }
}
