-- 008's ServerStat rows, written by 009's ServerStatHandler every 5 minutes in the database that
-- ElmahConnectionString names: Time and Duration (seconds) of the tick, the server, then one
-- "name:type:value" text per statistic in var1, var2, ... (a name keeps its column for the process's life).
CREATE TABLE [ServerStat] (
    [Time] DATETIME NOT NULL,
    [Duration] INT NOT NULL,
    [Server] NVARCHAR(50) NULL,
    [var1] NVARCHAR(400) NULL,
    [var2] NVARCHAR(400) NULL,
    [var3] NVARCHAR(400) NULL,
    [var4] NVARCHAR(400) NULL,
    [var5] NVARCHAR(400) NULL,
    [var6] NVARCHAR(400) NULL,
    [var7] NVARCHAR(400) NULL,
    [var8] NVARCHAR(400) NULL,
    [var9] NVARCHAR(400) NULL,
    [var10] NVARCHAR(400) NULL,
    [var11] NVARCHAR(400) NULL,
    [var12] NVARCHAR(400) NULL,
    [var13] NVARCHAR(400) NULL,
    [var14] NVARCHAR(400) NULL,
    [var15] NVARCHAR(400) NULL,
    [var16] NVARCHAR(400) NULL,
    [var17] NVARCHAR(400) NULL,
    [var18] NVARCHAR(400) NULL,
    [var19] NVARCHAR(400) NULL,
    [var20] NVARCHAR(400) NULL
)
GO
