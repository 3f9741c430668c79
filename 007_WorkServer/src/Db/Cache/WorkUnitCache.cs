/*
 * Process-wide singleton that holds the complete WorkUnit list from storage and reloads it when it
 * is older than 60 seconds or when a requested id is not in it. One Mutex serializes GetWorkUnit,
 * GetAll and Clear, so a reload and a lookup never interleave. Clear drops the list, which forces
 * the next call to reload. GetBestWorkUnit is static and queries storage directly without touching
 * the cached list.
 */
using DapperExtensions;
using OnlineBase;
using StorageBase.Db;
using StorageBase.Db.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace WorkServer.Db.Cache
{
    public class WorkUnitCache
    {
        private static WorkUnitCache theoneandonly = new WorkUnitCache();
        public static WorkUnitCache Instance
        {
            get
            {
                return WorkUnitCache.theoneandonly;
            }
        }

        protected List<WorkUnit> Cache;
        /// <summary>
        /// Together with Cache being null, MinValue ensures the first call loads the list.
        /// </summary>
        protected DateTime CacheTime = DateTime.MinValue;
        protected Mutex CacheMutex;

        private WorkUnitCache()
        {
            CacheMutex = new Mutex();
        }

        public WorkUnit GetWorkUnit(Guid id)
        {
            CacheMutex.WaitOne();
            try
            {
                // Reload when the list was never loaded or is over 60 s old. For example, a list
                // loaded at T is reused until T+60 s, and a call at T+61 s reloads it.
                if(Cache == null || CacheTime < DateTime.UtcNow - TimeSpan.FromSeconds(60) )
                {
                    Cache = StorageContext.Current.Connection.GetList<WorkUnit>().ToList();
                    CacheTime = DateTime.UtcNow;
                }
                var item = Cache.FirstOrDefault(x => x.Id == id);

                // A missing id forces one extra reload even when the list is fresh, so recently
                // added units are found. An id that is still absent returns null, and each later
                // lookup of it reloads again.
                if( item == null )
                {
                    Log.Info("Workunit " + id.ToString() + " not found. Reloading cache");
                    Cache = StorageContext.Current.Connection.GetList<WorkUnit>().ToList();
                    CacheTime = DateTime.UtcNow;
                    item = Cache.FirstOrDefault(x => x.Id == id);
                    if( item == null)
                    {
                        Log.Info("Workunit " + id.ToString() + " still not found.");
                    }
                }
                return item;
            }
            finally
            {
                CacheMutex.ReleaseMutex();
            }
        }

        public void Clear()
        {
            CacheMutex.WaitOne();
            try
            {
                if( Cache != null)
                {
                    Cache.Clear();
                    // With Cache null, the next GetWorkUnit or GetAll reloads from storage.
                    Cache = null;
                }                
            }
            finally
            {
                CacheMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Uncached. Returns the first enabled unit in the given datacenter, otherwise the first
        /// enabled unit in any datacenter, otherwise null. "First" follows the order in which
        /// GetList returns rows.
        /// </summary>
        public static WorkUnit GetBestWorkUnit(EDatacenter datacenter)
        {
            var wu = StorageContext.Current.Connection.GetList<WorkUnit>().Where(x => (x.DataCenter == datacenter) && x.Enabled).FirstOrDefault();
            if(wu != null)
            {
                return wu;
            }
            else
            {
                Log.Info("Not workunit found for datacenter: " + datacenter.ToString());
                return StorageContext.Current.Connection.GetList<WorkUnit>().Where(x => x.Enabled).FirstOrDefault();
            }
        }

        public List<WorkUnit> GetAll()
        {
            CacheMutex.WaitOne();
            try
            {
                if (Cache == null || CacheTime < DateTime.UtcNow - TimeSpan.FromSeconds(60))
                {
                    Cache = StorageContext.Current.Connection.GetList<WorkUnit>().ToList();
                    CacheTime = DateTime.UtcNow;                   
                }
                // Returns a new list so callers cannot change the cached one. The WorkUnit objects
                // inside it are still shared.
                return Cache.ToList();
            }
            finally
            {
                CacheMutex.ReleaseMutex();
              
            }
        }

    }
}
