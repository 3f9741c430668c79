using System.Security.Claims;
using LicenseBase.Db.Model;

namespace StorageBase.Security
{
    /// <summary>
    /// The signed-in user, from the claims of a login or from a user record.
    /// </summary>
    public class StorageBasePrincipal : ClaimsPrincipal
    {
        public StorageBasePrincipal(ClaimsPrincipal principal) : base(principal) { }

        public StorageBasePrincipal(DbUser user) : base(new ClaimsIdentity(new[]
        {
            new Claim(ClaimTypes.NameIdentifier, user.Id.ToString()),
            new Claim(ClaimTypes.Name, user.Name ?? ""),
            new Claim(ClaimTypes.Email, user.Email ?? "")
        }, "StorageBase")) { }
    }
}
