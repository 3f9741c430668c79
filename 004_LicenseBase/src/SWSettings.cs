/*
 * Holds file-system paths, URLs and mail values for the shared workspace part of the site, mostly
 * as fixed literals returned from properties. Paths are built from Root, which comes from the web
 * application folder or, outside a request, from a folder three levels above the working
 * directory. Culture-specific files are found by walking the UI culture chain, and the upload
 * limit is read from the httpRuntime configuration.
 */
using System.Web;

using OnlineBase;
using System.IO;
using System.Web.Security;
using System.Web.Configuration;
using System.Configuration;
using System.Globalization;
using System.Web.Mvc;

namespace LicenseBase
{
    public class SWSettings
    {

        private static SWSettings m_Settings;


        /// <summary>
        /// Created on first access and reused afterwards. The constructor does no work, so every
        /// property computes its value on each call.
        /// </summary>
        public static SWSettings Instance
        {
            get
            {
                if (m_Settings == null)
                {
                    m_Settings = new SWSettings();
                }
                return m_Settings;
            }
        }
                

        
        public string Root
        {
            get
            {

                string folder = System.Web.HttpContext.Current != null ? System.Web.HttpContext.Current.Server.MapPath("~") : null;
                // Without a current HttpContext the path is derived from the working directory
                // instead: C:\a\b\c\d loses three levels to become C:\a, then
                // C:\a\SharedWorkspace\.
                if (folder == null)
                {
                    
                    // Get path to SWC project folder
                    string path = System.IO.Directory.GetCurrentDirectory();
                    // we need to leave the 3 dirs to get to the right folder
                    path = Path.GetDirectoryName(path);
                    path = Path.GetDirectoryName(path);
                    path = Path.GetDirectoryName(path);
                    // add the swsweb folder to get the SharedWorkspace with the translation files.
                    folder = path +  @"\SharedWorkspace\";                    
                }
                
                // Adds a trailing backslash when it is missing so callers can append file names;
                // an empty folder becomes a single backslash.
                if (folder == "" || folder [folder.Length - 1] != '\\') 
                {
                    folder += @"\";
                }
                return folder;
            }
        }
       
        private static string _publicmapsurl = "http://mapshare.example/";
        public static string PublicMapsUrl
        {
            get
            {
                return SWSettings._publicmapsurl;
            }
        }

        private static string _specificpublicmapurl = "http://mapshare.example/maps/";
        public static string SpecificPublicMapUrl
        {
            get
            {
                return SWSettings._specificpublicmapurl;
            }
        }

        public string MailUsername
        {
            get
            {
                return "";
            }
        }
        
        public string MailPassword
        {
            get
            {
                return "";
            }
        }

        public string RecycleBinName
        {
            get
            {
                return "RecycleBin_32f784d8-5635-4d57-9b35-973dfe6f2fd4";
            }
        }

        public int MailPortnumber
        {
            get
            {
                return 0;
            }
        }
        
        public string MailHostname
        {
            get
            {
                return "";
            }
        }

        public string MailTemplatesFolder
        {
            get
            {
                
                // Relies on Root ending in a backslash.
                return Root + @"MailTemplates\";
            }
        }

        /// <summary>
        /// Url to server where we have our accounts
        /// </summary>
        public string AccountServerUrl
        {
            get
            {
                var url = new UrlHelper(HttpContext.Current.Request.RequestContext);
                return "http://localhost:62894/Account/";
            }
        }

        public string InviteUrl
        {
            get
            {
                // Callers append the invitation id after the equals sign.
                var url = AccountServerUrl + "AcceptInvite?id=";
                return url;
            }
        }

        public int DaysBeforeDeleteFiles
        {
            get
            {
                return -60;
            }
        }
        
        public static string GetCulturedFile(string path)
        {
            // Tries the file name tagged with each culture, from the current UI culture up through
            // its parents. For de-DE and mail.html it checks mail.de-DE.html, then mail.de.html,
            // then mail.html for the invariant culture.
            for (CultureInfo currentCulture = CultureInfo.CurrentUICulture; currentCulture != null; currentCulture = currentCulture.Parent)
            {
                if (File.Exists(GetLanguageFile(path, currentCulture.IetfLanguageTag)))
                {
                    return GetLanguageFile(path, currentCulture.IetfLanguageTag);
                }
                // The invariant culture is its own parent, so reaching it with no existing file
                // ends the search with null.
                if (currentCulture == null || currentCulture.IetfLanguageTag == currentCulture.Parent.IetfLanguageTag)
                    return null;
            }
            return path;
        }

        private static string GetLanguageFile(string path, string lan)
        {
            if (!string.IsNullOrEmpty(lan))
                lan = "." + lan;
            // Inserts the tag before the extension and always joins with a backslash; an empty tag
            // yields the original file name.
            return Path.GetDirectoryName(path) + "\\" + Path.GetFileNameWithoutExtension(path) + lan + Path.GetExtension(path);
        }

        /// <summary>
        /// Get the maximum size of a uploaded file using the Form and Xhr upload technique.
        /// Note: the browser can again break up the files in multiple requests (is AFAIK around 2 GB).
        /// </summary>
        /// <returns>Transfer size in bytes</returns>
        public static int GetMaxUploadSize()
        {
            int maxRequestLength = 104857600; // 100 Mb default size http://msdn.microsoft.com/en-us/library/ms525710(v=vs.90).aspx
            var httpSection = ConfigurationManager.GetSection("system.web/httpRuntime") as HttpRuntimeSection;
            if (httpSection != null)
            {
                // MaxRequestLength is in kilobytes, so 4096 becomes 4194304 bytes. Without the
                // section, the 100 MB default applies.
                maxRequestLength = httpSection.MaxRequestLength*1024;
            }

            return maxRequestLength;
        }
    }
}
