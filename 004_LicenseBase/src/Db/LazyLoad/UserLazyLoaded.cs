/*
 * Extends a copied DbUser with customer name, external logins and licence and access flags for
 * JSON conversion. Only the access row is cached; the other properties query again on every read.
 */
using System.Collections.Generic;
using LicenseBase.Db.Action;
using LicenseBase.Db.Model;
using LicenseBase.JSON;

namespace LicenseBase.Db.LazyLoad
{
    /// <summary>
    /// User with customer name, external logins and licence/access flags loaded on first access.
    /// </summary>
    public class UserLazyLoaded : DbUser
    {
        /// <summary>
        /// Cache for the access row. A null lookup is not remembered, so the next read queries
        /// again.
        /// </summary>
        private DbUserWithAccess _withAccess;

        public UserLazyLoaded() : base() { }

        public UserLazyLoaded(DbUser copy) : base(copy) { }

        private DbUserWithAccess WithAccess
        {
            get
            {
                if (_withAccess == null)
                    _withAccess = LicenseContext.Current.GetUserWithAccessById(Id);
                return _withAccess;
            }
        }

        public string Customername
        {
            get
            {
                // Looked up on every read through CustomerAction. A missing customer gives a null
                // name instead of throwing.
                var customer = CustomerAction.Get(Customer_Id);
                return customer == null ? null : customer.Name;
            }
        }

        /// <summary>
        /// Null when the user has no external login.
        /// </summary>
        public List<JSONExternalLoginEntry> ExternalLogin
        {
            get { return ExternalLoginAction.GetJSONExternalLoginsByUser(Id); }
        }

        public bool HasMVOLicense
        {
            get { return WithAccess != null && WithAccess.HasMVOLicense; }
        }

        public bool HasALTALIXLicense
        {
            get { return WithAccess != null && WithAccess.HasALTALIXLicense; }
        }

        public bool HasMVOAccess
        {
            // Unlike HasMVOLicense, this skips the cached access row. It asks UserAction's
            // application-access query on each read.
            get { return new UserAction(this).HasAccessToMVO(); }
        }

        public bool HasALTALIXAccess
        {
            get { return new UserAction(this).HasAccessToSW(); }
        }
    }
}
