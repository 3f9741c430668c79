using System;
using OnlineBase.Model;

namespace LicenseBase.Db.Model
{
    public class Application : IModelBase
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public bool Handle { get; set; }
    }

    /// <summary>
    /// A shop product and the application it sells; an upgrade product names the product it
    /// upgrades in UpgradedBy.
    /// </summary>
    public class CBApplication
    {
        public int Id { get; set; }
        public int AppId { get; set; }
        public string ProductId { get; set; }
        public string InternalProductId { get; set; }
        public bool Upgrade { get; set; }
        public int? UpgradedBy { get; set; }
    }

    public class EmailDomain
    {
        public Guid Id { get; set; }
        public Guid CustomerId { get; set; }
        public string Domain { get; set; }
    }

    public class ExternalLoginEntry : IModelBase
    {
        public Guid Id { get; set; }
        public Guid UserId { get; set; }
        public string Provider { get; set; }
        public string ProviderKey { get; set; }
        public string Email { get; set; }
    }

    public class InviteToCustomerModel
    {
        public Guid Id { get; set; }
        public Guid User_Id { get; set; }
        public Guid Customer_Id { get; set; }
    }

    public class BlacklistedEmail
    {
        public Guid Id { get; set; }
        public string Email { get; set; }
        public int App_Id { get; set; }
    }

    /// <summary>
    /// Failed sign-ins of one email, and the one-time RetrievalGuid of a pending password reset.
    /// </summary>
    public class FailedLoginAttempt
    {
        public Guid Id { get; set; }
        public string Email { get; set; }
        public int Count { get; set; }
        public DateTime LastFailed { get; set; }
        public Guid? RetrievalGuid { get; set; }
    }
}
