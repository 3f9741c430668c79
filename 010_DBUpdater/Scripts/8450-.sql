-- 007's work tables (WorkServer.Db.Model through its mappers), in the database that the WorkUnits row's
-- WorkDBConnection names.
CREATE TABLE [Documents] (
    [Id] UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    [Name] NVARCHAR(400) NULL,
    [Revision] INT NOT NULL,
    [Owner] UNIQUEIDENTIFIER NOT NULL,
    [UserLoginOffRev] INT NOT NULL DEFAULT 0,
    [TimeOut] DATETIME NOT NULL,
    [OpenDate] DATETIME NOT NULL,
    [Storage_Id] UNIQUEIDENTIFIER NOT NULL,
    [ModifyDate] DATETIME NOT NULL,
    [ModifyByUserId] UNIQUEIDENTIFIER NOT NULL,
    [ContainerName] NVARCHAR(100) NULL,
    [SavedRevision] INT NOT NULL DEFAULT 0
)
GO
CREATE TABLE [DocumentParts] (
    [Id] UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    [Name] NVARCHAR(400) NULL,
    [Document_Id] UNIQUEIDENTIFIER NOT NULL,
    [Revision] INT NOT NULL,
    [State] INT NOT NULL,
    [PartType] INT NOT NULL,
    [XmlRevision] INT NOT NULL DEFAULT 0,
    [XmlDocumentRevision] INT NOT NULL DEFAULT 0,
    [BlobName] NVARCHAR(100) NULL,
    [Size] BIGINT NOT NULL DEFAULT 0
)
GO
CREATE TABLE [DocumentUsers] (
    [Document_Id] UNIQUEIDENTIFIER NOT NULL,
    [User_Id] UNIQUEIDENTIFIER NOT NULL,
    [User_Email] NVARCHAR(256) NULL,
    [User_Name] NVARCHAR(256) NULL,
    [Access] INT NOT NULL,
    PRIMARY KEY ([Document_Id], [User_Id])
)
GO
CREATE TABLE [PendingParts] (
    [Document_Id] UNIQUEIDENTIFIER NOT NULL,
    [Part_Id] UNIQUEIDENTIFIER NOT NULL,
    [User_Id] UNIQUEIDENTIFIER NOT NULL,
    [BlobName] NVARCHAR(100) NULL,
    [Revision] INT NOT NULL,
    PRIMARY KEY ([Document_Id], [Part_Id])
)
GO
CREATE TABLE [Presences] (
    [Id] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [ConnectionId] NVARCHAR(100) NULL,
    [ClientId] NVARCHAR(100) NULL,
    [UserId] UNIQUEIDENTIFIER NOT NULL,
    [UserDisplayName] NVARCHAR(256) NULL,
    [UserEmail] NVARCHAR(256) NULL,
    [Server] NVARCHAR(100) NULL,
    [Document_Id] UNIQUEIDENTIFIER NOT NULL,
    [LoginTime] DATETIME NOT NULL,
    [TimeOut] DATETIME NOT NULL,
    [Platform] NVARCHAR(100) NULL
)
GO
CREATE TABLE [RevisionOperations] (
    [Id] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [Document_Id] UNIQUEIDENTIFIER NOT NULL,
    [Revision] INT NOT NULL,
    [UserId] UNIQUEIDENTIFIER NOT NULL,
    [RevTime] DATETIME NOT NULL,
    [Operations] NVARCHAR(MAX) NULL
)
GO
CREATE TABLE [WorkLocks] (
    [ObjectToLock] UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    [LockOwner] UNIQUEIDENTIFIER NOT NULL,
    [UnlockTime] DATETIME NOT NULL
)
GO
