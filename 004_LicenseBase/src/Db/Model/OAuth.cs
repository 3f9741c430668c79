using System;
using System.ComponentModel.DataAnnotations;
using OnlineBase.Model;

namespace LicenseBase.Db.Model
{
    /// <summary>
    /// Links a user, by User_Id, to an identity at an external provider.
    /// </summary>
    public class OAuth
    {
        [Key]
        public Guid Id { get; set; }

        public string ProviderId { get; set; }

        public string ProviderUserId { get; set; }

        [Required]
        public virtual Guid User_Id { get; set; }

        public OAuth()
        {
            // A fresh Guid per instance means a caller need not set the key before saving.
            Id = Guid.NewGuid();
        }
    }
}
