/*
 * Chooses a storage record for a datacenter, and reads this installation's datacenter from
 * settings.
 */
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Blob;
using OnlineBase;
using System.Linq;
using StorageBase.Db.Model;

namespace StorageBase.Db {
    public class StorageManager {

        /// <summary>
        /// Prefers a storage in the requested datacenter with the matching work-storage flag.
        /// Otherwise it takes the first storage with that flag anywhere, or null if there is none.
        /// Example: with no work storage in the preferred datacenter, a work storage elsewhere is
        /// returned.
        /// </summary>
        public static Storage GetBestStorage(EDatacenter preferredDataCenter, bool worstorage = false) {
            Storage vStore = StorageContext.Current.GetAllStorages().Where((x) => { return x.DataCenter == preferredDataCenter && x.WorkStorage == worstorage; }).FirstOrDefault();
            if (vStore != null) return vStore;
            return StorageContext.Current.GetAllStorages().Where((x) => { return x.WorkStorage == worstorage; }).FirstOrDefault();
        }

        public static EDatacenter GetCurrentDatacenter() {
            try {
                // A missing or non-numeric setting falls back to Local. An integer that matches no
                // enum member is still cast without error.
                return (EDatacenter)int.Parse(Settings.GetSetting("DatacenterLocation"));
            } catch {
                return EDatacenter.Local;
            }
        }


    }
}
