/*
 * Supplies app settings: an Elmah SQL error log pointed at a named connection string, and a lazily
 * created shared Settings object that maps the site root to a physical path.
 */
using Elmah;
using System.Collections.Generic;
using System.Web.Mvc;
using OnlineBase;
using System.Web;

namespace SharedWorkspace
{
    public class AzureSqlErrorLog : SqlErrorLog
    {
        /// <summary>
        /// The config dictionary Elmah passes in is not used; the connection string comes from the
        /// inherited lookup instead.
        /// </summary>
        public AzureSqlErrorLog(System.Collections.IDictionary config)
            : base(Settings.GetConnectionString("ElmahConnectionString"))
        {
        }
    }
    
    public class Settings : OnlineBase.Settings
    {
        private static Settings m_Settings;
        public static Settings Instance
        {
            get
            {
                if (m_Settings == null)
                {
                    m_Settings = new Settings();
                }
                return m_Settings;
            }
        }

        public string ScriptFolder { get { return Root + @"Scripts\"; } }        

        public string Root
        {
            get
            {
                // This needs a current HTTP request, since HttpContext.Current is null outside
                // one.
                string result = HttpContext.Current.Server.MapPath(@"~");

                // The empty check comes first so indexing result.Length - 1 cannot go out of
                // range. Adding a missing trailing backslash lets ScriptFolder append directly, so
                // a root of C:\site becomes C:\site\Scripts\.
                if (result == "" || result[result.Length - 1] != '\\')
                {
                    result += @"\";
                }
                return result;
            }
        }
    }
}
