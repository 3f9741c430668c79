/*
 * Extends StorageBasePrincipal with a WorkUnit property. Both constructors only pass their claims
 * principal or DbUser to the base, so WorkUnit stays unset until assigned.
 */
using LicenseBase.Db.Model;
using StorageBase.Security;
using StorageBase.Db.Model;
using System.Security.Claims;
using System.Web;


namespace WorkServer.Security
{
    public class WorkServerPrincipal : StorageBasePrincipal
    {
        public WorkUnit WorkUnit { get; set; }

        public WorkServerPrincipal(ClaimsPrincipal principal)
            : base(principal)
        {
        }

        public WorkServerPrincipal(DbUser user)
            : base(user)
        {

        }

    }
}
