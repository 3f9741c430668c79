/*
 * Process-wide singleton that caches OpenDocument records by id and loads them from the current
 * storage connection on a miss. Each entry has a sliding one-hour lifetime that every read renews.
 * Expired entries are swept only when a new entry is added, so cached documents can outlive their
 * timeout until the next miss. A single Mutex serializes every access to the dictionary, including
 * the nested CleanUp call made while the lock is already held.
 */
using DapperExtensions;
using OnlineBase;
using OnlineBase.Db;
using StorageBase.Db;
using StorageBase.Db.Model;
using System;
using System.Collections.Generic;
using System.Threading;

namespace WorkServer.Db.Cache
{
    public class OpenDocumentCache
    {
        private class CacheEntry
        {
            public OpenDocument OpenDocument;
            public DateTime TimeOut;
        }

        /// <summary>
        /// Sliding lifetime: a hit at time T moves that entry's TimeOut to T plus 3600 s.
        /// </summary>
        private static readonly int CACHETIMEOUT_SEC = 3600;

        private static OpenDocumentCache theoneandonly = new OpenDocumentCache();
        public static OpenDocumentCache Instance
        {
            get
            {
                return OpenDocumentCache.theoneandonly;
            }
        }

        private Dictionary<Guid, CacheEntry> Cache;
        /// <summary>
        /// A Mutex is owned by the thread that acquires it and can be re-entered by that thread,
        /// which lets GetOpenDocument call CleanUp while holding it.
        /// </summary>
        private Mutex CacheMutex;
        private OpenDocumentCache()
        {
            Cache = new Dictionary<Guid, CacheEntry>();
            CacheMutex = new Mutex();
        }

        public OpenDocument GetOpenDocument(Guid docid)
        {
            // WaitOne without a timeout blocks until this thread holds the mutex.
            if (CacheMutex.WaitOne())
            {
                try
                {
                    var timeout = DateTime.UtcNow + TimeSpan.FromSeconds(CACHETIMEOUT_SEC);
                    if (Cache.ContainsKey(docid))
                    {
                        var entry = Cache[docid];
                        entry.TimeOut = timeout;
                        return entry.OpenDocument;
                    }
                    else
                    {
                        // Miss: load the row by primary key. An id with no row returns null and
                        // nothing is cached, so every later call for it queries storage again.
                        var opendoc = StorageContext.Current.Connection.Get<OpenDocument>(docid);
                        if (opendoc == null)
                        {
                            return null;
                        }
                        else
                        {
                            // The nested WaitOne in CleanUp succeeds because this thread already
                            // owns the mutex, and CleanUp releases only its own acquisition.
                            CleanUp();

                            var entry = new CacheEntry() { OpenDocument = opendoc, TimeOut = timeout };
                            Cache.Add(docid, entry);
                            return entry.OpenDocument;
                        }
                    }
                }
                finally
                {
                    CacheMutex.ReleaseMutex();
                }
            }
            else
            {
                return null;
            }
        }

        public void RemoveOpenDocument(Guid docid)
        {
            if (CacheMutex.WaitOne())
            {
                try
                {
                    if (Cache.ContainsKey(docid))
                    {
                        Cache.Remove(docid);
                    }
                }
                finally
                {
                    CacheMutex.ReleaseMutex();
                }
            }
        }

        public void CleanUp()
        {
            if (CacheMutex.WaitOne())
            {
                try
                {
                    // Keys are collected first because removing from a Dictionary while
                    // enumerating it throws.
                    List<Guid> toremove = new List<Guid>();
                    DateTime Now = DateTime.UtcNow;
                    foreach( var kvp in Cache )
                    {
                        // Example: an entry last read at T has TimeOut T+3600 s, and any sweep
                        // that runs after that moment drops it.
                        if( kvp.Value.TimeOut < Now)
                        {
                            toremove.Add(kvp.Key);
                        }
                    }
                    foreach(var item in toremove)
                    {
                        Cache.Remove(item);
                    }
                }
                finally
                {
                    CacheMutex.ReleaseMutex();
                }
            }
        }
        public void Clear()
        {
            if (CacheMutex.WaitOne())
            {
                try
                {
                }
                finally
                {
                    CacheMutex.ReleaseMutex();
                }
            }
        }
    }
}
