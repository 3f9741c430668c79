-- The rows 004's code expects: the applications its SQL names by id (25/-2 MVO and its demo, 10/-1
-- ALTALIX and its demo, -3 the free view that comes with an MVO licence), which demo belongs to which
-- application, and the application properties: MindViewOnline (6) / SharedWorkspace (4) mark the
-- applications that give access (UserAction.HasAccessToMVO/HasAccessToSW); StorageSpace (0, MB),
-- MaxFileCount (1), and for the demos UserCount (5) and Duration (3, days) are defaults chosen here.
-- A user's StorageSpace is summed over its licences and taken times 1024 * 1024 in int (011), so the sizes
-- stay small enough that a licence and a demo together fit below 2048 MB.
INSERT INTO [Applications] ([Id], [Name], [Handle]) VALUES (-3, 'MVO_Freeview', 0)
GO
INSERT INTO [Applications] ([Id], [Name], [Handle]) VALUES (-2, 'MWODemo', 0)
GO
INSERT INTO [Applications] ([Id], [Name], [Handle]) VALUES (-1, 'ALTALIXDemo', 0)
GO
INSERT INTO [Applications] ([Id], [Name], [Handle]) VALUES (10, 'SharedWorkspace', 1)
GO
INSERT INTO [Applications] ([Id], [Name], [Handle]) VALUES (25, 'MindViewOnline', 1)
GO
INSERT INTO [Demo_Applications] ([AppId], [DemoId]) VALUES (10, -1)
GO
INSERT INTO [Demo_Applications] ([AppId], [DemoId]) VALUES (25, -2)
GO
INSERT INTO [ApplicationProperties] ([Id], [Type], [Value], [ApplicationId]) VALUES ('7a1c0001-0000-4000-8000-000000000001', 4, '1', 10)
GO
INSERT INTO [ApplicationProperties] ([Id], [Type], [Value], [ApplicationId]) VALUES ('7a1c0001-0000-4000-8000-000000000002', 4, '1', -1)
GO
INSERT INTO [ApplicationProperties] ([Id], [Type], [Value], [ApplicationId]) VALUES ('7a1c0001-0000-4000-8000-000000000003', 6, '1', 25)
GO
INSERT INTO [ApplicationProperties] ([Id], [Type], [Value], [ApplicationId]) VALUES ('7a1c0001-0000-4000-8000-000000000004', 6, '1', -2)
GO
INSERT INTO [ApplicationProperties] ([Id], [Type], [Value], [ApplicationId]) VALUES ('7a1c0001-0000-4000-8000-000000000005', 6, '1', -3)
GO
INSERT INTO [ApplicationProperties] ([Id], [Type], [Value], [ApplicationId]) VALUES ('7a1c0001-0000-4000-8000-000000000006', 0, '1000', 10)
GO
INSERT INTO [ApplicationProperties] ([Id], [Type], [Value], [ApplicationId]) VALUES ('7a1c0001-0000-4000-8000-000000000007', 0, '1000', 25)
GO
INSERT INTO [ApplicationProperties] ([Id], [Type], [Value], [ApplicationId]) VALUES ('7a1c0001-0000-4000-8000-000000000008', 0, '500', -1)
GO
INSERT INTO [ApplicationProperties] ([Id], [Type], [Value], [ApplicationId]) VALUES ('7a1c0001-0000-4000-8000-000000000009', 0, '500', -2)
GO
INSERT INTO [ApplicationProperties] ([Id], [Type], [Value], [ApplicationId]) VALUES ('7a1c0001-0000-4000-8000-000000000010', 1, '10000', 10)
GO
INSERT INTO [ApplicationProperties] ([Id], [Type], [Value], [ApplicationId]) VALUES ('7a1c0001-0000-4000-8000-000000000011', 1, '10000', 25)
GO
INSERT INTO [ApplicationProperties] ([Id], [Type], [Value], [ApplicationId]) VALUES ('7a1c0001-0000-4000-8000-000000000012', 1, '1000', -1)
GO
INSERT INTO [ApplicationProperties] ([Id], [Type], [Value], [ApplicationId]) VALUES ('7a1c0001-0000-4000-8000-000000000013', 1, '1000', -2)
GO
INSERT INTO [ApplicationProperties] ([Id], [Type], [Value], [ApplicationId]) VALUES ('7a1c0001-0000-4000-8000-000000000014', 5, '5', -1)
GO
INSERT INTO [ApplicationProperties] ([Id], [Type], [Value], [ApplicationId]) VALUES ('7a1c0001-0000-4000-8000-000000000015', 5, '5', -2)
GO
INSERT INTO [ApplicationProperties] ([Id], [Type], [Value], [ApplicationId]) VALUES ('7a1c0001-0000-4000-8000-000000000016', 3, '30', -1)
GO
INSERT INTO [ApplicationProperties] ([Id], [Type], [Value], [ApplicationId]) VALUES ('7a1c0001-0000-4000-8000-000000000017', 3, '30', -2)
GO
-- One row per setting (SettingsType); LicenseContext.GetUserSettings merges the user's value, the
-- customer's and the default by FetchType: 0 Max (an accepted EULA stays accepted), 1 Min (a customer that
-- turns a feature off turns it off for its users), 3 Hierarchy (the user's own value first, then the customer's, then the default).
INSERT INTO [UserSettingTypes] ([Id], [Name], [FetchType], [DefaultValue]) VALUES (0, 'HideMapOverlay', 3, '0')
GO
INSERT INTO [UserSettingTypes] ([Id], [Name], [FetchType], [DefaultValue]) VALUES (1, 'HideFileOverlay', 3, '0')
GO
INSERT INTO [UserSettingTypes] ([Id], [Name], [FetchType], [DefaultValue]) VALUES (2, 'DefaultMapStyle', 3, NULL)
GO
INSERT INTO [UserSettingTypes] ([Id], [Name], [FetchType], [DefaultValue]) VALUES (3, 'AcceptedALTALIXEula', 0, '0')
GO
INSERT INTO [UserSettingTypes] ([Id], [Name], [FetchType], [DefaultValue]) VALUES (4, 'AcceptedMVOEula', 0, '0')
GO
INSERT INTO [UserSettingTypes] ([Id], [Name], [FetchType], [DefaultValue]) VALUES (5, 'RecentFiles', 3, NULL)
GO
INSERT INTO [UserSettingTypes] ([Id], [Name], [FetchType], [DefaultValue]) VALUES (6, 'RecentTemplates', 3, NULL)
GO
INSERT INTO [UserSettingTypes] ([Id], [Name], [FetchType], [DefaultValue]) VALUES (7, 'HasShownFreemiumSplash', 0, '0')
GO
INSERT INTO [UserSettingTypes] ([Id], [Name], [FetchType], [DefaultValue]) VALUES (8, 'DefaultLayout', 3, NULL)
GO
INSERT INTO [UserSettingTypes] ([Id], [Name], [FetchType], [DefaultValue]) VALUES (9, 'RuntimeSetting', 3, NULL)
GO
INSERT INTO [UserSettingTypes] ([Id], [Name], [FetchType], [DefaultValue]) VALUES (110, 'EnableMySettings', 1, '1')
GO
INSERT INTO [UserSettingTypes] ([Id], [Name], [FetchType], [DefaultValue]) VALUES (111, 'EnablePasswordChange', 1, '1')
GO
INSERT INTO [UserSettingTypes] ([Id], [Name], [FetchType], [DefaultValue]) VALUES (112, 'EnableExternalLogins', 1, '1')
GO
INSERT INTO [UserSettingTypes] ([Id], [Name], [FetchType], [DefaultValue]) VALUES (113, 'EnableExternalResources', 1, '1')
GO
INSERT INTO [UserSettingTypes] ([Id], [Name], [FetchType], [DefaultValue]) VALUES (114, 'EnablePublicMaps', 1, '1')
GO
INSERT INTO [UserSettingTypes] ([Id], [Name], [FetchType], [DefaultValue]) VALUES (115, 'NewUser', 3, '0')
GO
