-- 004's CronJobDb: CronJobRun through the site's default mapper (PluralizedAutoClassMapper, set by
-- 007's WebApiConfig.Register), CronJobRunning through its ClassMapper (Id is the run's Id, assigned).
CREATE TABLE [CronJobRuns] (
    [Id] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [Name] NVARCHAR(200) NOT NULL,
    [LastRun] DATETIME NOT NULL
)
GO
CREATE TABLE [CronJobRunning] (
    [Id] INT NOT NULL PRIMARY KEY,
    [Running] DATETIME NULL
)
GO
