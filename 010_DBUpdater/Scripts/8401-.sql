-- The rows the site needs to start: one file storage and one work storage on local disk
-- (DataCenter 100 = EDatacenter.LocalHD; Con1 is a folder, here relative to the site's folder, where
-- run/start starts the web host: a "~" path would need a request to map it, which background work and
-- code after an await do not have under Mono), and one work
-- unit whose work database is the configured WorkServerConnection. A test or the site may point
-- Con1 elsewhere, or at Azurite (a connection string in Con1 and another DataCenter).
INSERT INTO [Storages] ([Id], [Name], [DataCenter], [Con1], [Con2], [WorkStorage])
VALUES ('6f3c1d2a-5b8e-4c47-9a10-000000000001', 'Local files', 100, 'App_Data/Storage', NULL, 0)
GO
INSERT INTO [Storages] ([Id], [Name], [DataCenter], [Con1], [Con2], [WorkStorage])
VALUES ('6f3c1d2a-5b8e-4c47-9a10-000000000002', 'Local work files', 100, 'App_Data/WorkStorage', NULL, 1)
GO
INSERT INTO [WorkUnits] ([Id], [DataCenter], [Enabled], [WorkDBConnection], [WorkStorage_Id])
VALUES ('6f3c1d2a-5b8e-4c47-9a10-000000000003', 100, 1, 'name=WorkServerConnection', '6f3c1d2a-5b8e-4c47-9a10-000000000002')
GO
