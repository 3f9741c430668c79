-- 004's licence tables (LicenseBase.Db.Model through LicenseContext, its mappers and the site's
-- PluralizedAutoClassMapper), in the database that LicenseConnection names. Users.Password holds
-- "salt:hash" (UserLogin.HashPassword). The column order of UserSettings and CustomerSettings is the
-- one LicenseContext's INSERT ... VALUES statements use.
CREATE TABLE [Customers] (
    [Id] UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    [Name] NVARCHAR(400) NULL,
    [Active] BIT NOT NULL DEFAULT 1,
    [CreateDate] DATETIME NOT NULL,
    [Purpose] NVARCHAR(100) NULL,
    [Notified] INT NOT NULL DEFAULT 0
)
GO
CREATE TABLE [Users] (
    [Id] UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    [Name] NVARCHAR(400) NULL,
    [Email] NVARCHAR(256) NULL,
    [Password] NVARCHAR(200) NULL,
    [Admin] BIT NOT NULL DEFAULT 0,
    [Customer_Id] UNIQUEIDENTIFIER NOT NULL,
    [Active] BIT NOT NULL DEFAULT 0,
    [CreateDate] DATETIME NOT NULL,
    [DisableDate] DATETIME NULL,
    [LastLogin] DATETIME NULL,
    [Language] NVARCHAR(20) NULL,
    [PreferredDataCenter] INT NOT NULL DEFAULT 0,
    [ExternalId] NVARCHAR(400) NULL,
    [ForcePassword] BIT NOT NULL DEFAULT 0,
    [AcceptedSWSEULA] BIT NOT NULL DEFAULT 0
)
GO
CREATE TABLE [Applications] (
    [Id] INT NOT NULL PRIMARY KEY,
    [Name] NVARCHAR(200) NULL,
    [Handle] BIT NOT NULL DEFAULT 0
)
GO
CREATE TABLE [Demo_Applications] (
    [AppId] INT NOT NULL,
    [DemoId] INT NOT NULL
)
GO
CREATE TABLE [ApplicationProperties] (
    [Id] UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    [Type] INT NOT NULL,
    [Value] NVARCHAR(MAX) NULL,
    [ApplicationId] INT NOT NULL
)
GO
CREATE TABLE [CBApplications] (
    [Id] INT NOT NULL PRIMARY KEY,
    [AppId] INT NOT NULL,
    [ProductId] NVARCHAR(100) NULL,
    [InternalProductId] NVARCHAR(100) NULL,
    [Upgrade] BIT NOT NULL DEFAULT 0,
    [UpgradedBy] INT NULL
)
GO
CREATE TABLE [Coupons] (
    [Id] UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    [ProductId] NVARCHAR(100) NOT NULL,
    [Count] INT NOT NULL,
    [Code] NVARCHAR(100) NOT NULL
)
GO
-- CustomerAction.Terminate deletes the customer row only: its licences and the rows on them go with it.
CREATE TABLE [Licenses] (
    [Id] UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    [ApplicationId] INT NOT NULL,
    [Key] NVARCHAR(1000) NULL,
    [Count] INT NOT NULL,
    [ExpireDate] DATETIME NULL,
    [Active] BIT NOT NULL DEFAULT 1,
    [AutoAssign] BIT NOT NULL DEFAULT 1,
    [Customer_Id] UNIQUEIDENTIFIER NOT NULL REFERENCES [Customers] ([Id]) ON DELETE CASCADE,
    [OfficePurchase] BIT NOT NULL DEFAULT 0
)
GO
CREATE TABLE [UserLicenses] (
    [Id] UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    [User_Id] UNIQUEIDENTIFIER NOT NULL,
    [License_Id] UNIQUEIDENTIFIER NOT NULL REFERENCES [Licenses] ([Id]) ON DELETE CASCADE
)
GO
CREATE TABLE [LicenseProperties] (
    [Id] UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    [Type] INT NOT NULL,
    [Value] NVARCHAR(MAX) NULL,
    [License_Id] UNIQUEIDENTIFIER NOT NULL REFERENCES [Licenses] ([Id]) ON DELETE CASCADE
)
GO
CREATE TABLE [UserLicenseProperties] (
    [Id] UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    [Type] INT NOT NULL,
    [Value] NVARCHAR(MAX) NULL,
    [UserLicense_Id] UNIQUEIDENTIFIER NOT NULL REFERENCES [UserLicenses] ([Id]) ON DELETE CASCADE
)
GO
CREATE TABLE [PendingLicenseChanges] (
    [Id] UNIQUEIDENTIFIER NOT NULL PRIMARY KEY
)
GO
CREATE TABLE [Payments] (
    [Id] UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    [License_Id] UNIQUEIDENTIFIER NULL REFERENCES [Licenses] ([Id]) ON DELETE CASCADE,
    [Date] DATETIME NOT NULL,
    [PdfUrl] NVARCHAR(1000) NULL,
    [Amount] NVARCHAR(50) NULL,
    [Currency] NVARCHAR(10) NULL,
    [NoUsers] INT NOT NULL DEFAULT 0,
    [NextPaymentDate] DATETIME NULL,
    [Xml] NVARCHAR(MAX) NULL,
    [SubscriptionId] NVARCHAR(100) NULL,
    [ChangePaymentSubscriptionUrl] NVARCHAR(1000) NULL,
    [ProductId] NVARCHAR(100) NULL
)
GO
CREATE TABLE [UserSettingTypes] (
    [Id] INT NOT NULL PRIMARY KEY,
    [Name] NVARCHAR(100) NULL,
    [FetchType] INT NOT NULL,
    [DefaultValue] NVARCHAR(MAX) NULL
)
GO
CREATE TABLE [UserSettings] (
    [Id] UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    [Type] INT NOT NULL,
    [Value] NVARCHAR(MAX) NULL,
    [UserId] UNIQUEIDENTIFIER NOT NULL
)
GO
CREATE TABLE [CustomerSettings] (
    [Id] UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    [CustomerId] UNIQUEIDENTIFIER NOT NULL,
    [Type] INT NOT NULL,
    [Value] NVARCHAR(MAX) NULL
)
GO
CREATE TABLE [UserProperties] (
    [Id] UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    [Type] INT NOT NULL,
    [Value] NVARCHAR(MAX) NULL,
    [UserId] UNIQUEIDENTIFIER NOT NULL
)
GO
CREATE TABLE [EmailDomains] (
    [Id] UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    [CustomerId] UNIQUEIDENTIFIER NOT NULL,
    [Domain] NVARCHAR(256) NOT NULL
)
GO
CREATE TABLE [ExternalLogins] (
    [Id] UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    [UserId] UNIQUEIDENTIFIER NOT NULL,
    [Provider] NVARCHAR(100) NOT NULL,
    [ProviderKey] NVARCHAR(400) NOT NULL,
    [Email] NVARCHAR(256) NULL
)
GO
CREATE TABLE [InviteToCustomer] (
    [Id] UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    [User_Id] UNIQUEIDENTIFIER NOT NULL,
    [Customer_Id] UNIQUEIDENTIFIER NOT NULL
)
GO
CREATE TABLE [BlacklistedEmails] (
    [Id] UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    [Email] NVARCHAR(256) NOT NULL,
    [App_Id] INT NOT NULL
)
GO
CREATE TABLE [FailedLoginAttempts] (
    [Id] UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    [Email] NVARCHAR(256) NOT NULL,
    [Count] INT NOT NULL DEFAULT 0,
    [LastFailed] DATETIME NOT NULL,
    [RetrievalGuid] UNIQUEIDENTIFIER NULL
)
GO
CREATE TABLE [UserBans] (
    [Id] UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    [User_Id] UNIQUEIDENTIFIER NOT NULL
)
GO
CREATE TABLE [DeleteSelfIds] (
    [Id] UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    [UserId] UNIQUEIDENTIFIER NOT NULL,
    [EmailHash] NVARCHAR(200) NULL,
    [Provider] NVARCHAR(100) NULL,
    [ProviderKey] NVARCHAR(400) NULL,
    [Date] DATETIME NOT NULL
)
GO
CREATE TABLE [SSO_Login] (
    [Id] UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    [Purpose] NVARCHAR(100) NULL,
    [SchoolId] NVARCHAR(100) NULL,
    [SchoolName] NVARCHAR(400) NULL,
    [CreateDate] DATETIME NOT NULL,
    [ExpireDate] DATETIME NOT NULL
)
GO
CREATE TABLE [SignupUsers] (
    [Id] UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    [Email] NVARCHAR(256) NOT NULL
)
GO
CREATE TABLE [SignupCategories] (
    [Id] INT NOT NULL PRIMARY KEY,
    [Name] NVARCHAR(100) NOT NULL
)
GO
CREATE TABLE [SignupEntries] (
    [Id] UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    [SignupUserId] UNIQUEIDENTIFIER NOT NULL,
    [IPAddress] NVARCHAR(50) NULL,
    [Language] NVARCHAR(20) NULL,
    [Verified] BIT NOT NULL DEFAULT 0,
    [SignupPage] NVARCHAR(400) NULL,
    [SignupDate] DATETIME NOT NULL,
    [CategoryId] INT NOT NULL,
    [Unsubscribed] BIT NOT NULL DEFAULT 0
)
GO
CREATE TABLE [RefreshTokens] (
    [Id] NVARCHAR(200) NOT NULL PRIMARY KEY,
    [Subject] NVARCHAR(400) NULL,
    [AppId] NVARCHAR(100) NULL,
    [UserId] NVARCHAR(100) NULL,
    [IssuedUtc] DATETIME NOT NULL,
    [ExpiresUtc] DATETIME NOT NULL
)
GO
