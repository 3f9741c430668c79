/*
 * Holds the data for a user signing in through an external login: identity fields, organization
 * data, feature switches and an inactivity deletion period. The constructor gives the defaults.
 */
using Microsoft.AspNet.Identity;
using Microsoft.Owin.Security;
using System.Data.SqlClient;
using System.Security.Claims;
using System.Security.Principal;
using System.Web;
using System.Web.Mvc;
using Microsoft.Owin.Security.Google;
using Microsoft.Owin.Security.Facebook;
using System.ComponentModel.DataAnnotations;
using LicenseBase.Db.Action;
using LicenseBase.Db.Model;

namespace SharedWorkspace.Controllers
{
    public class ExternalLoginSSOUser
    {
        public string ExternalLoginId { get; set; }
        public string Username { get; set; }
        public string Email { get; set; }
        public string Purpose { get; set; }
        /// <summary>
        /// Organization takes several values, while OrganizationGroup is a single string.
        /// </summary>
        public string[] Organization { get; set; }
        public string DefaultLanguage { get; set; }
        public string OrganizationGroup { get; set; }
        public bool ValidateOrganization { get; set; }
        public bool EnableMySettings { get; set; }
        public bool EnablePasswordChange { get; set; }
        public bool EnableExternalLogins { get; set; }
        public bool EnableExternalResources { get; set; }
        public bool EnablePublicMaps { get; set; }
        public int DeleteOnInactivityDays { get; set; }

        public ExternalLoginSSOUser()
        {
            // These assignments equal the bool defaults. EnableExternalResources, EnablePublicMaps
            // and ValidateOrganization are false by default as well.
            this.EnableMySettings = false;
            this.EnablePasswordChange = false;
            this.EnableExternalLogins = false;
            // Starts at -1 rather than the int default 0, so an unset period can be told apart
            // from zero days.
            DeleteOnInactivityDays = -1;
        }
    }
}
