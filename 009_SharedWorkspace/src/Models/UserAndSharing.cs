using System.Collections.Generic;
using LicenseBase.JSON;
using StorageBase.JSON;

namespace SharedWorkspace.Models
{
    public class UserAndSharing
    {
        public IEnumerable<JSONSimpleUser> Associates { get; set; }
        public IEnumerable<JSONAccessDescriptor> Sharing { get; set; }
    }
}
