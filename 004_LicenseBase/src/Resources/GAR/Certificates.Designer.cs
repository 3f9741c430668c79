namespace LicenseBase.Resources.GAR {
    using System;

    /// <summary>
    /// The GAR client certificates (PFX), read from Certificates.resx, where each is a base64 string. The certificates are not part
    /// of this code: the entries are empty until they are put in.
    /// </summary>
    internal class Certificates {

        private static global::System.Resources.ResourceManager resourceMan;

        internal Certificates() {
        }

        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("LicenseBase.Resources.GAR.Certificates", typeof(Certificates).Assembly);
                }
                return resourceMan;
            }
        }

        internal static byte[] MW_Gar_Cert_Debug {
            get {
                return Convert.FromBase64String(ResourceManager.GetString("MW_Gar_Cert_Debug"));
            }
        }

        internal static byte[] MW_Gar_Cert_Production {
            get {
                return Convert.FromBase64String(ResourceManager.GetString("MW_Gar_Cert_Production"));
            }
        }
    }
}
