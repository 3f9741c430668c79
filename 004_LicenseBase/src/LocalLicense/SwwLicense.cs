using PelviLin.LicenseLib;

namespace LicenseBase.LocalLicense
{
    /// <summary>
    /// The key of a local installation, checked against the product's private key. That key is not
    /// part of this code, so every key is refused.
    /// </summary>
    public class SwwLicense : License
    {
        private const string PrivateKey = null;

        public SwwLicense(string licenseKey) : base(licenseKey, PrivateKey) { }

        public override bool IsValid()
        {
            return PrivateKey != null && base.IsValid();
        }
    }

    public static class LicenseHandler
    {
        /// <summary>
        /// True when this is not the cloud service: customers then enter a licence key.
        /// </summary>
        public static bool IsLocalInstallation()
        {
            return OnlineBase.Settings.IsLocalInstallation();
        }
    }
}
