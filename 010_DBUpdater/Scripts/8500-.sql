-- The Cleverbridge products this installation sells (CBApplications: a purchase notification's item names
-- its product by YourProductId, matched against ProductId or InternalProductId): one product each for
-- SharedWorkspace (10) and MindViewOnline (25), and for each its upgrade product, which adds seats to a
-- running subscription (UpgradedBy of a product names its upgrade; an upgrade names itself). The product
-- numbers are this installation's own; put the shop's numbers in their place.
INSERT INTO [CBApplications] ([Id], [AppId], [ProductId], [InternalProductId], [Upgrade], [UpgradedBy]) VALUES (1, 10, '1001', 'SharedWorkspace', 0, 3)
GO
INSERT INTO [CBApplications] ([Id], [AppId], [ProductId], [InternalProductId], [Upgrade], [UpgradedBy]) VALUES (2, 25, '1002', 'MindViewOnline', 0, 4)
GO
INSERT INTO [CBApplications] ([Id], [AppId], [ProductId], [InternalProductId], [Upgrade], [UpgradedBy]) VALUES (3, 10, '1003', 'SharedWorkspaceUpgrade', 1, 3)
GO
INSERT INTO [CBApplications] ([Id], [AppId], [ProductId], [InternalProductId], [Upgrade], [UpgradedBy]) VALUES (4, 25, '1004', 'MindViewOnlineUpgrade', 1, 4)
GO
