using System;
using System.IO;
using System.Web.Hosting;
using LicenseBase.LocalLicense;

namespace SharedWorkspace.Models
{
    public class LicenseKeyModel
    {
        public string LicenseKey { get; set; }
        public int LinceseCount { get; set; }
        public int LinceseUsed { get; set; }
        public DateTime Expiration { get; set; }
        public string Build { get; set; }
        public int UsersToRemove { get; set; }
        public LicenseKeyModel() { }

        public LicenseKeyModel(string licensekey)
        {   
            var license = new SwwLicense(licensekey);
            LicenseKey = licensekey;
            LinceseCount = license.GetLicenseCount();
            Expiration = license.GetExpirationDate();
            Build = ReadBuildFromFile().ToString();
        }

        private int ReadBuildFromFile()
        {
            try
            {
                string path = HostingEnvironment.MapPath("~") + "\\..\\revision.txt";
                if (!File.Exists(path))
                {
                    path = HostingEnvironment.MapPath("~/revision.txt");
                }

                if (!File.Exists(path))
                {
                    return 0;
                }

                using (var reader = new StreamReader(path))
                {
                    return int.Parse(reader.ReadToEnd());
                }
            }
            catch
            {
                return 0;
            }            
        }
    }
}
