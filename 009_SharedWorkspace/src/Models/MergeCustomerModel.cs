using System;
using LicenseBase.LocalLicense;
namespace SharedWorkspace.Models
{
    public class MergeCustomerModel
    {
        public Guid MergeId { get; set; }
        public string Password { get; set; }
        public MergeCustomerModel() { }
    }
}
