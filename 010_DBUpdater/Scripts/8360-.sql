-- 008's OnlineBase.Log flushes its buffered entries here (LogEntry through LogEntryMapper), in the
-- database that ElmahConnectionString names. LogEntryMapper maps Id as a plain column (NotAKey), so every
-- insert writes [ID] itself (0): ID is a plain INT, not an identity. Sizes follow the truncation in Log.
CREATE TABLE [Log4Net] (
    [ID] INT NOT NULL,
    [Date] DATETIME NOT NULL,
    [Level] INT NOT NULL,
    [Server] NVARCHAR(50) NULL,
    [RequestId] NVARCHAR(50) NULL,
    [Message] NVARCHAR(4000) NULL,
    [Url] NVARCHAR(200) NULL,
    [IP] NVARCHAR(30) NULL
)
GO
