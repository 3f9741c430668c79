using System.Collections.Generic;
using System.Linq;
using LicenseBase.Db.Action;
using LicenseBase.Db.Model;
using StorageBase.Db.Model;

namespace StorageBase.Db.LazyLoad
{
    /// <summary>
    /// Group whose members are loaded on first use.
    /// </summary>
    public class GroupLazyLoaded : Group
    {
        private List<DbUser> _users;

        public GroupLazyLoaded(Group copy) : base(copy) { }

        /// <summary>
        /// Members whose user record no longer exists are left out.
        /// </summary>
        public IEnumerable<DbUser> Users
        {
            get
            {
                if (_users == null)
                    _users = StorageContext.Current.GetGroupUserIds(Id).Select(id => UserAction.Get(id)).Where(u => u != null).ToList();
                return _users;
            }
        }
    }
}
