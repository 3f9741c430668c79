/*
 * Holds the fields of a signup request: email, language, a list of categories, IP address and
 * signup page.
 */
using System.Collections.Generic;
using System.Web;

namespace LicenseBase.Models
{
    public class SignupModel
    {
        public string Email { get; set; }
        public string Language { get; set; }
        public List<string> Category { get; set; }
        public string IPAddress { get; set; }
        public string SignupPage { get; set; }
    }
}
