/*
 * Keeps an in-memory registry of the client applications that may request tokens, keyed by
 * application id. The constructor creates five entries through the same defaults factory and adds
 * each one. Lookups fall back to a default id when none is given, and Enable changes the Active
 * flag on the registered object in place.
 */
using System.Collections.Generic;
using Pelvilin.AltaLin;
using Pelvilin.AltaLin.Model;
using StorageBase.Db;
using StorageBase.Db.Model;
using StorageBase.Db.Action;
using OnlineBase;

namespace SharedWorkspace.Auth
{
    public class SWApplications : Applications
    {
        /// <summary>
        /// Holds the registered applications by Id. It is filled only by AddApplication, so its
        /// contents are whatever the constructor and any later callers added.
        /// </summary>
        private Dictionary<string,Application> m_Applications = new Dictionary<string, Application>(); 

        public SWApplications()
        {
            Application app = CreateApplication();
            app.Id = "MVOnlineWebsite";
            app.Name = "MindView Online Website";
            AddApplication(app);

            app = CreateApplication();
            app.Id = "SWWebsite";
            app.Name = "Shared Workspace Website";
            AddApplication(app);

            app = CreateApplication();
            app.Id = "SWMindView";
            app.Name = "Shared Workspace MindView Access";
            AddApplication(app);

            app = CreateApplication();
            app.Id = "MVDesktop";
            app.Name = "Mindview Desktop";
            AddApplication(app);

            app = CreateApplication();
            app.Id = "Account";
            app.Name = "accounts.pelvilin.example";
            AddApplication(app);
        }

        private Application CreateApplication()
        {
            // These are the shared defaults, and each caller then sets Id and Name. The refresh
            // token lifetime of 60 * 24 * 30 * 6 is 259200 minutes, which is 180 days, or six
            // 30-day months.
            return new Application
            {
                Active = true,
                Id = "",
                Name = "",
                ApplicationType = ApplicationType.Javascript,
                AllowedOrigin = "*",
                RefreshTokenLifeTimeMinutes = 60 * 24 * 30 * 6
            };
        }

        public void AddApplication(Application app)
        {
            // Dictionary.Add throws ArgumentException on a duplicate key, so every Id registered
            // in the constructor must be distinct, and re-adding an existing id fails instead of
            // replacing it.
            m_Applications.Add(app.Id, app);
        }

        public override Application GetApplication(string appId)
        {
            // A null id resolves to the first registered application. An unknown id returns null
            // rather than throwing.
            if (appId==null) appId = "MVOnlineWebsite";
            if (!m_Applications.ContainsKey(appId))
            {
                return null;
            }
            return m_Applications[appId];
        }

        public void Enable(string appId, bool enable)
        {
            // Going through GetApplication means a null id toggles the default application, while
            // an unknown id is silently ignored.
            Application app = GetApplication(appId);
            if (app != null)
            {
                app.Active = enable;
            }
        }

    }
}
