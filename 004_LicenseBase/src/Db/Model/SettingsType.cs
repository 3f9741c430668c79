using System.Web;

namespace LicenseBase.Db.Model
{
    /// <summary>
    /// Setting kinds used as the Type of UserSetting and CustomerSetting rows; each value is
    /// numbered explicitly.
    /// </summary>
    public enum SettingsType {
        HideMapOverlay = 0,
        HideFileOverlay = 1,
        DefaultMapStyle = 2,
        AcceptedALTALIXEula = 3,
        AcceptedMVOEula = 4,
        RecentFiles = 5,
        RecentTemplates = 6,
        HasShownFreemiumSplash = 7,
        DefaultLayout = 8,
        RuntimeSetting = 9,
        /// <summary>
        /// A second range starts at 110 after a gap; renumbering would change what existing rows
        /// refer to.
        /// </summary>
        EnableMySettings = 110,
        EnablePasswordChange = 111,
        EnableExternalLogins = 112,
        EnableExternalResources = 113,
        EnablePublicMaps = 114,
        NewUser = 115
    }
}
