using LicenseBase.Db.Model;

namespace LicenseBase.Db.LazyLoad
{
    /// <summary>
    /// Licence with its application name and used seat count read from the database on each access.
    /// </summary>
    public class LicenseLazyLoaded : License
    {
        public LicenseLazyLoaded() : base() { }

        public LicenseLazyLoaded(License copy) : base(copy) { }

        public string ApplicationName
        {
            get { return LicenseContext.Current.GetApplicationName(ApplicationId); }
        }

        public int UsedCount
        {
            get { return LicenseContext.Current.GetLicenseUsedCount(Id); }
        }
    }
}
