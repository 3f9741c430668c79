/*
 * Wraps a claims principal so the signed-in user's id, name, email, flags and limits can be read
 * as typed properties. It is built either from an existing ClaimsPrincipal, whose claims come from
 * elsewhere, or from a DbUser row, in which case a principal is built holding only id, name, Admin
 * and, when present, email. Every getter reads the claims afresh on each call, and most take the
 * first claim of a type and read its Value directly, so that claim must exist. The database row is
 * fetched by id on first use and cached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Web.Script.Serialization;
using LicenseBase.Db.Model;
using Microsoft.AspNet.Identity;
using LicenseBase.Db.Action;

namespace LicenseBase.Security
{
    public class LicenseBaseUser
    {
        private ClaimsPrincipal Principal { get; set; }
        /// <summary>
        /// Cache for DbUser; set at once by the DbUser constructor, otherwise filled on first
        /// access.
        /// </summary>
        private DbUser _user { get; set; }

        public LicenseBaseUser(ClaimsPrincipal principal)
        {
            Principal = principal;
        }

        public LicenseBaseUser(DbUser user)
        {
            // A user given directly (UserLogin.Scope) carries the claims its own row gives.
            _user = user;
            // Admin becomes "1" or "0" so the string checks in Admin and AuthorizeAdminAttribute
            // read it the same way as other principals.
            var identity = new ClaimsIdentity(new[] {
                new Claim(ClaimTypes.NameIdentifier, user.Id.ToString()),
                new Claim(ClaimTypes.Name, user.Name ?? ""),
                new Claim("Admin", user.Admin ? "1" : "0") }, "LicenseBase");
            if (user.Email != null)
                identity.AddClaim(new Claim(ClaimTypes.Email, user.Email));
            Principal = new ClaimsPrincipal(identity);
        }

        public Guid Id
        {
            get
            {
                // GetUserId reads the NameIdentifier claim; Guid.Parse throws if it is missing
                // from the text or is not a GUID.
                return Guid.Parse(Principal.Identity.GetUserId());
            }
        }

        /// <summary>
        /// Kept out of JavaScriptSerializer output, which would otherwise trigger the database load
        /// while serializing.
        /// </summary>
        [ScriptIgnore]
        public DbUser DbUser
        {
            get
            {
                if (_user == null)
                {
                    // One lookup per instance; later reads reuse the cached row even if the
                    // database changes.
                    _user = UserAction.Get(Id);
                }
                return _user;
            }
        }

        public int MaxFileCount
        {
            get
            {
                // Throws when the claim is absent, since FirstOrDefault gives null, and on a
                // non-numeric value; a principal built from a DbUser has no such claim.
                return int.Parse(Principal.Claims
                   .Where(c => c.Type == "MaxFileCount")
                   .FirstOrDefault().Value);
            }
        }

        public string AppId
        {
            get
            {
                return Principal.Claims
                    .Where(c => c.Type == "AppId")
                   .FirstOrDefault().Value;
            }
        }

        public string Email
        {
            get
            {
                var claim = Principal.Claims
                    .Where(c => c.Type == ClaimTypes.Email)
                   .FirstOrDefault();
                if (claim == null)
                {
                    return null;
                }
                return claim.Value;
            }
        }

        public string Name
        {
            get
            {
                return Principal.Claims
                    .Where(c => c.Type == ClaimTypes.Name)
                   .FirstOrDefault().Value;
            }
        }

        public int Storage
        {
            get
            {
                return int.Parse(Principal.Claims
                                    .Where(c => c.Type == "Storage")
                                   .FirstOrDefault().Value);
            }
        }

        public bool LimitedAccess
        {
            get
            {
                // True only for an admin whose ALTALIXAccess claim is not "1"; both claims must be
                // present or this throws.
                return Admin && !ALTALIXAccess;
            }
        }

        public bool ALTALIXAccess
        {
            get
            {
                return Principal.Claims
                                    .Where(c => c.Type == "ALTALIXAccess")
                                   .FirstOrDefault().Value == "1";
            }
        }

        public bool AcceptedSWSEULA
        {
            get
            {
                // Reads the claim named AcceptedAulaALTALIX; a missing claim throws rather than
                // giving false.
                return Principal.Claims
                                    .Where(c => c.Type == "AcceptedAulaALTALIX")
                                   .FirstOrDefault().Value == "1";
            }
        }

        public bool AcceptedMVOEULA
        {
            get
            {
                return Principal.Claims
                                    .Where(c => c.Type == "AcceptedAulaMVO")
                                   .FirstOrDefault().Value == "1";
            }
        }

        public bool Admin
        {
            get
            {
                return Principal.Claims
                                    .Where(c => c.Type == "Admin")
                                   .FirstOrDefault().Value == "1";
            }
        }

        public List<int> LicenseTypes
        {
            get
            {
                var claim = Principal.Claims
                    .Where(c => c.Type == "LicenseTypes")
                   .FirstOrDefault();
                // Unlike the other getters, a missing claim yields an empty list instead of
                // throwing.
                if (claim == null || claim.Value == null)
                {
                    return new List<int>();
                }
                // For example "3;7;;12" splits to 3, 7 and 12, the empty piece being dropped; any
                // non-numeric piece makes Int32.Parse throw.
                var licenseTypesString = claim.Value.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                var licenseTypesList = new List<int>();
                foreach (string licTypeInt in licenseTypesString)
                {
                    licenseTypesList.Add(Int32.Parse(licTypeInt));
                }

                return licenseTypesList;
            }
        }

    }
}
