CREATE TABLE [settings] (
    [setting_key] NVARCHAR(100) NOT NULL PRIMARY KEY,
    [value] NVARCHAR(MAX) NULL
)
GO
