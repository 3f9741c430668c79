using OnlineBase;
using System;
using System.Linq;
using System.Web;
using System.Web.Hosting;

namespace ALTALIXBase
{
    /// <summary>
    /// General ALTALIX Settings
    /// </summary>
    public class ALTALIXSettings
    {
        /// <summary>
        /// Null means the value has not been read yet; ServerPropertiesUpdated resets it to null so
        /// the next read goes back to the settings store.
        /// </summary>
        static bool? cache_forcessl = null;
        
        static string cache_publicdomain = null;
        
        /// <summary>
        /// This function should be called when the Server.Properties have been update.
        /// It then removes the cache variables and forces the settings to read from the database again.
        /// </summary>
        public static void ServerPropertiesUpdated()
        {
            cache_forcessl = null;
            cache_publicdomain = null;
        }

        public static string GetLogLevel()
        {
                string logLevel = OnlineBase.Settings.GetSetting("LogLevel");
                return logLevel;
        }

        /// <summary>
        /// Get the datacenter location.
        /// </summary>
        /// <returns></returns>
        public static EDatacenter GetDataCenter()
        {
            // A missing setting falls back to datacenter 100. A value that is present but not an
            // integer makes int.Parse throw here.
            string keyvalue = OnlineBase.Settings.GetSetting("DatacenterLocation");
            if (keyvalue == null)
                keyvalue = "100";
            return (EDatacenter)int.Parse(keyvalue);
        }

        /// <summary>
        /// Get the PublicUrl.
        /// </summary>
        /// <returns></returns>
        public static string GetPublicUrl()
        {
            string publicUrl = OnlineBase.Settings.GetSetting("PublicUrl");
            if (publicUrl == null)
                publicUrl = "https://www.portal.example/";
            if (!publicUrl.EndsWith("/"))
                publicUrl += "/";
            return publicUrl;
        }

        /// <summary>
        /// Returns true if we are running on the production ALTALIX app.
        /// </summary>
        public static bool IsProductionServer()
        {
            // This is a substring test on the lowercased public URL, so any URL containing that
            // host counts as production, including one with extra subdomains or paths.
            return GetPublicUrl().ToLower().Contains("www.portal.example");
        }

        /// <summary>
        /// Static boolean specifying if we should force the use of SSL for all requests
        /// </summary>
        public static bool ForceSSL
        {
            get
            {
                if (cache_forcessl == null)
                {
                    // SSL is forced by default; only a setting of exactly "off" (any case) turns
                    // it off.
                    cache_forcessl = true;

                    string keyvalue = OnlineBase.Settings.GetSetting("ForceSSL");
                    if (keyvalue != null && keyvalue.ToLower() == "off")
                        cache_forcessl = false;
                }
                return cache_forcessl.Value;
            }
        }

        /// <summary>
        /// Get the host name of the public url of the ALTALIX installation
        /// </summary>
        /// <returns></returns>
        public static string GetPublicDomain()
        {
            if (cache_publicdomain == null)
            {
                // GetPublicUrl never returns null, and an empty setting comes back as a bare slash.
                // In that case nothing is cached and the check runs again
                // on every call.
                if (GetPublicUrl() == "/")
                    return "";
                Uri uri = new Uri(GetPublicUrl());
                // The host is stored lowercased so comparisons against it do not depend on case.
                cache_publicdomain = uri.Host.ToLower();
            }
            return cache_publicdomain;
        }

        /// <summary>
        /// Get the directory path that all data files has to be placed in.
        /// This path is converted to a directory path if is virtualpath.
        /// </summary>
        /// <returns></returns>
        public static string GetDataDirectory()
        {
            string keyvalue = OnlineBase.Settings.GetSetting("DataDirectory");
            // A value starting with "~" is treated as an application-relative virtual path and
            // mapped to a physical folder. A missing setting makes StartsWith throw on null.
            if (keyvalue.StartsWith("~"))
                keyvalue = HostingEnvironment.MapPath(keyvalue);
            // The path is normalised to backslashes with one trailing backslash, e.g. "~/App_Data"
            // becomes "C:\site\App_Data\".
            keyvalue = keyvalue.Replace("/", "\\");
            if (!keyvalue.EndsWith("\\"))
                keyvalue += "\\";
            return keyvalue;
        }

        public static string ALTALIXHardcodedRootUrl
        {
            get
            {
                // The root is chosen from the current request URL, so this needs an HTTP context.
                // Any URL that matches none of the prefixes falls through to the production
                // address.
                string url = HttpContextFactory.Current.Request.Url.ToString().ToLower();
                if (url.StartsWith("http://localhost/sharedworkspace"))
                    return "http://localhost/SharedWorkspace/";
                if (url.StartsWith("https://portaltest.example"))
                    return "https://portaltest.example:4443/";
                if (url.StartsWith("http://portalcloud.example"))
                    return "http://portalcloud.example/";
                return "https://www.portal.example/";
            }
        }

        public static string MVOHardcodedRootUrl
        {
            get
            {
                // The prefixes are the same as in ALTALIXHardcodedRootUrl, but each one maps to the
                // matching mapper host instead.
                string url = HttpContextFactory.Current.Request.Url.ToString().ToLower();
                if (url.StartsWith("http://localhost/sharedworkspace"))
                    return "http://localhost/mindviewonline/";
                if (url.StartsWith("https://portaltest.example"))
                    return "https://mappertest.example:4443/";
                if (url.StartsWith("http://portalcloud.example"))
                    return "http://portalcloud.example/";
                return "https://www.mapper.example/";
            }
        }
    }
}
