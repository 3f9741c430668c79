/*
 * Runs the daily document cleanup for the Europe West data center at hour 4. Run loads every work
 * unit and OpenDocument row from the storage database. It keeps the work units whose DataCenter is
 * EuropeWest and the records whose WorkUnit_Id belongs to one of them. It then runs the three
 * inherited cleanup steps on that subset.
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
    class CleanUpWorkDocumentsEU : CleanUpWorkDocuments
    {
        public CleanUpWorkDocumentsEU() : base("CleanUpWorkDocuments_Europe_West", 4)
        {
            
        }

        public override void Run()
        {
            IEnumerable<StorageBase.Db.Model.WorkUnit> workunits = StorageContext.Current.Connection.GetList<StorageBase.Db.Model.WorkUnit>();
            List<StorageBase.Db.Model.WorkUnit> workUnitEUList = workunits.Where(u => u.DataCenter == EDatacenter.EuropeWest).ToList();

            IEnumerable<StorageBase.Db.Model.OpenDocument> allopendocs = StorageContext.Current.Connection.GetList<StorageBase.Db.Model.OpenDocument>();
            List<StorageBase.Db.Model.OpenDocument> opendocs = allopendocs.Where(d
                => (workUnitEUList.Any(w => w.Id == d.WorkUnit_Id))).ToList();
            CleanInactiveDocuments(opendocs);
            CleanDanglingDocuments(workUnitEUList);
            CleanStorage(workUnitEUList);
        }

        public override bool CanRun()
        {
            // Also runs whenever Settings.IsAzureServer() returns false, whatever data center is
            // configured.
            return ALTALIXBase.ALTALIXSettings.GetDataCenter()==EDatacenter.EuropeWest || !OnlineBase.Settings.IsAzureServer();
        }
    }
}
