-- The errors that stubs/Elmah's SqlErrorLog stores (ErrorSignal.Raise, ErrorLog.GetDefault(...).Log),
-- in the database that ElmahConnectionString names.
CREATE TABLE [ELMAH_Error] (
    [ErrorId] UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    [Application] NVARCHAR(60) NULL,
    [Host] NVARCHAR(50) NULL,
    [Type] NVARCHAR(100) NULL,
    [Source] NVARCHAR(60) NULL,
    [Message] NVARCHAR(500) NULL,
    [User] NVARCHAR(50) NULL,
    [StatusCode] INT NOT NULL,
    [TimeUtc] DATETIME NOT NULL,
    [Detail] NVARCHAR(MAX) NULL
)
GO
