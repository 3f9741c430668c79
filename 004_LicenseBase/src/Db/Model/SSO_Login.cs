/*
 * Row model for an SSO login tied to a school, with a Guid Id and creation and expiry times.
 */
using System;

namespace LicenseBase.Db.Model
{
    public class SSO_Login
    {
        public Guid Id { get; set; }

        public string Purpose { get; set; }
        public string SchoolId { get; set; }
        public string SchoolName { get; set; }

        public DateTime CreateDate { get; set; }
        public DateTime ExpireDate { get; set; }

        public SSO_Login()
        {
            Id = Guid.NewGuid();
            // Both dates come from one DateTime.Now read, so a caller must set a later ExpireDate.
            ExpireDate = CreateDate = DateTime.Now;
        }
    }
}
