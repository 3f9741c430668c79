using System;
using System.Collections.Generic;
using LicenseBase.Db.Model;

namespace LicenseBase.Db.LazyLoad
{
    /// <summary>
    /// Customer with its user ids and licences read from the database on each access.
    /// </summary>
    public class CustomerLazyLoaded : Customer
    {
        public CustomerLazyLoaded() : base() { }

        public CustomerLazyLoaded(Customer copy) : base(copy) { }

        public IEnumerable<Guid> UserIds
        {
            get { return LicenseContext.Current.GetUserIdsByCustomer(Id); }
        }

        public IEnumerable<License> Licenses
        {
            get { return LicenseContext.Current.GetLicenseByCustomerid(Id); }
        }
    }
}
