/*
 * Keeps one process-wide in-memory copy of every application property row and returns the rows for
 * one application id. The list is loaded through Dapper when the single instance is first built,
 * and it is reloaded whenever a lookup finds it more than an hour old.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LicenseBase.Db.Model;
using OnlineBase;
using Dapper;
using DapperExtensions;
using LicenseBase.Db;

namespace LicenseBase
{
    internal class ApplicationProperties
    {
        private static ApplicationProperties g_instance;
        public static ApplicationProperties Current
        {
            get
            {
                if (g_instance == null)
                {
                    g_instance = new ApplicationProperties();
                }
                return g_instance;
            }
        }


        private DateTime m_LastReload = DateTime.MinValue;
        private List<ApplicationProperty> m_PropertyList;   // all properties

        public ApplicationProperties()
        {
            this.Reload();
        }

        protected void Reload()
        {
            m_LastReload = DateTime.UtcNow;
            m_PropertyList = DapperExtensions.DapperExtensions.GetList<ApplicationProperty>((LicenseContext.Current.Connection), null).ToList();
        }

        public List<ApplicationProperty> GetProperties(int appId)
        {
            
            // Example: rows loaded at 10:00 UTC serve lookups until 11:00, and the first call
            // after that reloads every row before filtering.
            if (DateTime.UtcNow > m_LastReload + TimeSpan.FromHours(1))
            {
               // right now we will refresh the list if it is one hour old
               this.Reload();
            }
            
            List<ApplicationProperty> list = (from p in m_PropertyList where p.ApplicationId == appId select p).ToList();
            return list;
        }
    }
}
