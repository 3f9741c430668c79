/*
 * Models of a user row: the full record, which sets its own Id at creation and can be copied; a
 * subclass adding two licence flags; and a three-field view with only Id, name and email.
 */
using System;
using OnlineBase;
using OnlineBase.Model;
using OnlineBase.Security;

namespace LicenseBase.Db.Model
{
    /// <summary>
    /// A row of the Users table. Password holds the salted hash that UserLogin writes and checks,
    /// never the password itself.
    /// </summary>
    public class DbUser : IModelBase, ISecurityEnabled, SelfTestDBModel
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public string Password { get; set; }
        public bool Admin { get; set; }
        public Guid Customer_Id { get; set; }
        public bool Active { get; set; }
        public DateTime CreateDate { get; set; }
        public DateTime? DisableDate { get; set; }
        public DateTime? LastLogin { get; set; }
        public string Language { get; set; }
        public EDatacenter PreferredDataCenter { get; set; }
        public string ExternalId { get; set; }
        public bool ForcePassword { get; set; }
        public bool AcceptedSWSEULA { get; set; }

        /// <summary>
        /// Every new user gets a fresh Guid and a local-time CreateDate here, because the Users map
        /// takes Id as assigned, so an insert writes whatever Id the object holds.
        /// </summary>
        public DbUser()
        {
            Id = Guid.NewGuid();
            CreateDate = DateTime.Now;
        }

        /// <summary>
        /// Copies all fifteen properties one by one; a property added to DbUser must be added here
        /// too, or copies carry its default. A null copy throws NullReferenceException.
        /// </summary>
        public DbUser(DbUser copy)
        {
            Id = copy.Id;
            Name = copy.Name;
            Email = copy.Email;
            Password = copy.Password;
            Admin = copy.Admin;
            Customer_Id = copy.Customer_Id;
            Active = copy.Active;
            CreateDate = copy.CreateDate;
            DisableDate = copy.DisableDate;
            LastLogin = copy.LastLogin;
            Language = copy.Language;
            PreferredDataCenter = copy.PreferredDataCenter;
            ExternalId = copy.ExternalId;
            ForcePassword = copy.ForcePassword;
            AcceptedSWSEULA = copy.AcceptedSWSEULA;
        }
    }

    /// <summary>
    /// A user row with the two licence counts the access queries add as columns.
    /// </summary>
    public class DbUserWithAccess : DbUser
    {
        public bool HasMVOLicense { get; set; }
        public bool HasALTALIXLicense { get; set; }
    }

    public class DbSimpleUser : IModelBase
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
    }
}
