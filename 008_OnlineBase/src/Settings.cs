using System;
using System.Linq;
using System.Web;
using SysCfg = System.Configuration;
using WebCfg = System.Web.Configuration;
using Microsoft.Azure;
using Microsoft.WindowsAzure.ServiceRuntime;

namespace OnlineBase {
	/// <summary>
	/// Utility methodes for gathering server settings.
	/// If running automatically on a Azure, values are obtained directly from the azure serviceconfiguration file.
	/// If running locally, the settings are obtained from the web.config or app.config.
	/// </summary>
	public class Settings {

		/// <summary>
		/// Gets the root URL of the site
		/// </summary>
		/// <returns></returns>
		public static string GetSiteRoot()
		{
			var port = HttpContext.Current.Request.ServerVariables["SERVER_PORT"];
			// Ports 80 and 443 are left out of the URL; a missing port variable is treated the
			// same way.
			if (port == null || port == "80" || port == "443")
				port = "";
			else
				port = ":" + port;

			var ssl = HttpContext.Current.Request.ServerVariables["SERVER_PORT_SECURE"];
			// SERVER_PORT_SECURE of "0" or missing means plain http; any other value gives https.
			if(ssl == null || ssl == "0")
				ssl = "http://";
			else
				ssl = "https://";

			var siteRoot = ssl + HttpContext.Current.Request.ServerVariables["SERVER_NAME"] + port + HttpContext.Current.Request.ApplicationPath;

			// ApplicationPath is "/" for a root application, so the trailing slash is trimmed to
			// return a root with no final slash.
			if (siteRoot.EndsWith("/"))
				siteRoot = siteRoot.Substring(0, siteRoot.Length - 1);

			return siteRoot;
		}

        public static string FileRoot
        {
            get
            {
                string path = HttpContext.Current.Server.MapPath("~");
                // Guarantees exactly one trailing backslash so callers can append file names
                // directly.
                if (path == "" || path[path.Length - 1] != '\\')
                    path += "\\";
                return path;
            }
        }
        public static bool IsAzureServer()
        {
            try
            {
                // RoleEnvironment can throw outside the cloud host; any exception is read as not
                // running on Azure.
                return RoleEnvironment.IsAvailable;
            }
            catch
            {
                return false;
            }
        }

		public static bool IsLocalInstallation()
		{
			return !IsAzureServer();
		}

		public static string GetSetting(string name)
		{
			if (IsAzureServer())
			{
				// A null cloud value falls through to the local config file, so settings missing
				// from the service configuration still resolve.
				string value = CloudConfigurationManager.GetSetting(name);
				if (value != null)
					return value;
			}
			return WebCfg.WebConfigurationManager.AppSettings.Get(name);
		}

		public static string GetConnectionString(string name)
		{
			if (IsAzureServer())
			{
				// On Azure, connection strings are read as plain settings of the same name before
				// falling back to the connectionStrings section.
				var v = CloudConfigurationManager.GetSetting(name);
				if(v != null) return v;
			}

			var result = SysCfg.ConfigurationManager.ConnectionStrings[name];
			if (result == null) return null;
			else return result.ConnectionString;
		}

	}
}
