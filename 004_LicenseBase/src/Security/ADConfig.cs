/*
 * Holds Active Directory settings (domain, account, groups) that are persisted as an XML file and
 * shared through one static instance. Initialize must run first: it records the file path used by
 * both Load and Save, then loads the shared instance. Save writes the current object and makes it
 * the shared instance. Only the encrypted password is written to the file.
 */
using System.IO;
using System.Xml.Serialization;

namespace LicenseBase.Security
{
    public class ADConfig
    {
        private static ADConfig s_This;
        private static string ConfigPath;

        public string Domain { get; set; }
        public string DomainUser { get; set; }
        public string EncryptedPassword { get; set; }
        public string ADGroup { get; set; }
        public string ADAdminGroup { get; set; }

        /// <summary>
        /// The encryption uses Domain as its salt, so set Domain before assigning this property,
        /// and keep it unchanged afterwards, or decryption will use a different salt.
        /// </summary>
        [XmlIgnore]
        public string DomainPassword
        {
            get { return new StringEncryptor { Salt = Domain, EncryptedData = EncryptedPassword }.Data; }
            set
            {
                var encryptor = new StringEncryptor();
                encryptor.Salt = Domain;
                encryptor.Data = value;

                EncryptedPassword = encryptor.EncryptedData;
            }
        }

        public ADConfig()
        {
        }

        public ADConfig(ADConfig config)
        {
            // These default group names apply even when config is null; otherwise the values
            // copied below overwrite them.
            ADGroup = "SharedWorkspace";
            ADAdminGroup = "SharedWorkspaceAdmin";

            if (null == config)
            {
                return;
            }

            Domain = config.Domain;
            DomainUser = config.DomainUser;
            // This runs after Domain is copied, so the password is re-encrypted with the copied
            // domain as salt.
            DomainPassword = config.DomainPassword;
            ADGroup = config.ADGroup;
            ADAdminGroup = config.ADAdminGroup;
        }

        public static void Initialize(string configpath)
        {
            ConfigPath = configpath;
            s_This = Load();
        }

        public static ADConfig GetThis()
        {
            return s_This;
        }

        public void Save()
        {
            var xs = new XmlSerializer(GetType());

            using (FileStream fs = new FileStream(ConfigPath, FileMode.Create, FileAccess.Write))
            {
                xs.Serialize(fs, this);
            }

            // After a successful write, GetThis returns this object.
            s_This = this;
        }

        public static ADConfig Load()
        {
            try
            {
                var xs = new XmlSerializer(typeof(ADConfig));
                using (FileStream fs = new FileStream(ConfigPath, FileMode.Open, FileAccess.Read))
                    return (ADConfig)xs.Deserialize(fs);
            }
            catch
            {
                // Any failure, such as a missing file, bad XML or no path set, yields null, so
                // GetThis may return null.
                return default(ADConfig);
            }
        }
    }
}
