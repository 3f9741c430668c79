-- 011's storage tables (StorageBase.Db.Model through StorageContext, the mappers and the site's
-- PluralizedAutoClassMapper), in the database that StorageConnection names.
CREATE TABLE [Files] (
    [Id] UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    [Name] NVARCHAR(400) NOT NULL,
    [User_Id] UNIQUEIDENTIFIER NOT NULL,
    [Workspace_Id] UNIQUEIDENTIFIER NULL,
    [Parent_Id] UNIQUEIDENTIFIER NULL,
    [Hidden] BIT NOT NULL DEFAULT 0,
    [Shared] BIT NULL,
    [Disabled] BIT NOT NULL DEFAULT 0,
    [Binary] BIT NOT NULL DEFAULT 0,
    [Revision] INT NOT NULL DEFAULT 0,
    [Size] BIGINT NOT NULL DEFAULT 0,
    [ModifyDate] DATETIME NOT NULL,
    [ModifyByUserId] UNIQUEIDENTIFIER NOT NULL,
    [ModifyByUser] NVARCHAR(400) NULL,
    [CreateDate] DATETIME NOT NULL,
    [Storage_Id] UNIQUEIDENTIFIER NOT NULL,
    [PublicMap] BIT NOT NULL DEFAULT 0
)
GO
-- A name is unique among one user's items in one folder: an insert or rename onto a taken name
-- fails, which the actions read as a duplicate name.
CREATE UNIQUE INDEX [IX_Files_Name] ON [Files] ([User_Id], [Parent_Id], [Name])
GO
CREATE TABLE [Folders] (
    [Id] UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    [Name] NVARCHAR(400) NOT NULL,
    [User_Id] UNIQUEIDENTIFIER NOT NULL,
    [Workspace_Id] UNIQUEIDENTIFIER NULL,
    [Parent_Id] UNIQUEIDENTIFIER NULL,
    [Hidden] BIT NOT NULL DEFAULT 0,
    [Shared] BIT NULL,
    [Disabled] BIT NOT NULL DEFAULT 0
)
GO
CREATE UNIQUE INDEX [IX_Folders_Name] ON [Folders] ([User_Id], [Parent_Id], [Name])
GO
CREATE TABLE [Parts] (
    [Id] UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    [File_Id] UNIQUEIDENTIFIER NOT NULL,
    [Name] NVARCHAR(400) NOT NULL,
    [Revision] INT NOT NULL DEFAULT 0,
    [Size] BIGINT NOT NULL DEFAULT 0,
    [PartType] INT NOT NULL DEFAULT 0
)
GO
CREATE TABLE [Groups] (
    [Id] UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    [Name] NVARCHAR(400) NOT NULL,
    [Customer_Id] UNIQUEIDENTIFIER NOT NULL
)
GO
CREATE UNIQUE INDEX [IX_Groups_Name] ON [Groups] ([Customer_Id], [Name])
GO
-- FolderAction, FileAction and GroupAction delete the folder, file or group row only: its share rows go with it.
CREATE TABLE [Accessdescriptors] (
    [Id] UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    [Workspace_Id] UNIQUEIDENTIFIER NULL REFERENCES [Folders] ([Id]) ON DELETE CASCADE,
    [File_Id] UNIQUEIDENTIFIER NULL REFERENCES [Files] ([Id]) ON DELETE CASCADE,
    [User_Id] UNIQUEIDENTIFIER NULL,
    [Group_Id] UNIQUEIDENTIFIER NULL REFERENCES [Groups] ([Id]) ON DELETE CASCADE,
    [Access] INT NOT NULL
)
GO
-- A group's memberships go with it, as StorageContext.DeleteGroupsByCustomer does by hand.
CREATE TABLE [GroupUsers] (
    [Group_Id] UNIQUEIDENTIFIER NOT NULL REFERENCES [Groups] ([Id]) ON DELETE CASCADE,
    [User_Id] UNIQUEIDENTIFIER NOT NULL,
    PRIMARY KEY ([Group_Id], [User_Id])
)
GO
CREATE TABLE [Locks] (
    [ObjectToLock] UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    [LockOwner] UNIQUEIDENTIFIER NOT NULL,
    [UnlockTime] DATETIME NOT NULL
)
GO
CREATE TABLE [Storages] (
    [Id] UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    [Name] NVARCHAR(200) NULL,
    [DataCenter] INT NOT NULL,
    [Con1] NVARCHAR(1000) NULL,
    [Con2] NVARCHAR(1000) NULL,
    [WorkStorage] BIT NOT NULL DEFAULT 0
)
GO
CREATE TABLE [OpenDocuments] (
    [File_Id] UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    [WorkUnit_Id] UNIQUEIDENTIFIER NOT NULL,
    [State] INT NOT NULL
)
GO
CREATE TABLE [WorkUnits] (
    [Id] UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    [DataCenter] INT NOT NULL,
    [Enabled] BIT NOT NULL,
    [WorkDBConnection] NVARCHAR(1000) NOT NULL,
    [WorkStorage_Id] UNIQUEIDENTIFIER NOT NULL
)
GO
CREATE TABLE [MWTasks] (
    [Id] UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    [File_Id] UNIQUEIDENTIFIER NOT NULL,
    [Name] NVARCHAR(400) NULL,
    [RootPath] NVARCHAR(1000) NULL,
    [IsActive] BIT NOT NULL,
    [Completed] BIT NOT NULL,
    [StartDate] DATETIME NULL,
    [StartDateEditable] BIT NOT NULL,
    [EndDate] DATETIME NULL,
    [EndDateEditable] BIT NOT NULL,
    [Duration] INT NULL,
    [DurationEditable] BIT NOT NULL,
    [Priority] INT NULL,
    [PriorityEditable] BIT NOT NULL,
    [Completion] INT NULL,
    [CompletionEditable] BIT NOT NULL
)
GO
CREATE TABLE [TaskUsers] (
    [Id] UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    [Task_Id] UNIQUEIDENTIFIER NOT NULL,
    [Email] NVARCHAR(400) NULL,
    [User_Id] UNIQUEIDENTIFIER NOT NULL
)
GO
