/*
 * Keeps one shared in-memory list of Storage rows, read through DapperExtensions GetList on
 * StorageContext.Current.Connection the first time the Cache property is read. The list is loaded
 * again whenever it is null or empty, so Clear makes the next lookup read the database again.
 * GetStorage and GetWorkStorage search the same list by Id, and the WorkStorage flag decides which
 * of the two can return a row. Those two methods and Clear take CacheMutex around their work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using StorageBase.Db.Model;
using DapperExtensions;

namespace StorageBase.Db.Cache
{
    public class StorageCache
    {
        protected List<Storage> _cache;
        protected System.Threading.Mutex CacheMutex;
        /// <summary>
        /// Created when the type is initialized; the constructor is private, so Instance is the
        /// only way to reach the cache.
        /// </summary>
        private static StorageCache theoneandonly = new StorageCache();

        public static StorageCache Instance
        {
            get
            {
                return theoneandonly;
            }
        }

        private StorageCache()
        {
            CacheMutex = new Mutex();
        }

        protected List<Storage> Cache
        {
            get
            {
                // An empty list also counts as not loaded, so if the table has no rows, every read
                // queries it again.
                if (_cache == null || _cache.Count == 0)
                {
                    _cache = DapperExtensions.DapperExtensions.GetList<Storage>(StorageContext.Current.Connection).ToList();
                }
                return _cache;
            }
        }

        public List<Guid> GetCacheListIds()
        {
            List<Guid> ids = new List<Guid>();
            foreach (Storage s in this.Cache)
            {
                ids.Add(s.Id);
            }
            return ids;
        }

        public Storage GetStorage(Guid id)
        {
            CacheMutex.WaitOne(); // lock the mutex 

            try
            {
                // A Storage whose WorkStorage is true is never returned here, even when its Id
                // matches; the result is null instead.
                return Cache.FirstOrDefault(x => x.Id == id && !x.WorkStorage);
            }
            finally
            {
                CacheMutex.ReleaseMutex(); // unlock the mutex
            }
        }

        public Storage GetWorkStorage(Guid id)
        {
            CacheMutex.WaitOne(); // lock the mutex 

            try
            {
                return Cache.FirstOrDefault(x => x.Id == id && x.WorkStorage);
            }
            finally
            {
                CacheMutex.ReleaseMutex(); // unlock the mutex
            }
        }

        public void Clear()
        {
            CacheMutex.WaitOne();

            try
            {
                if (_cache != null)
                {
                    _cache.Clear();
                    // Setting the list to null after emptying it makes the Cache getter reload
                    // from the database on its next read.
                    _cache = null;
                }
            }
            finally
            {
                CacheMutex.ReleaseMutex();
            }
        }
    }
}
