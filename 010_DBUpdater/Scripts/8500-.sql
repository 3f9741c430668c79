-- The Cleverbridge products this installation sells (CBApplications: a purchase notification's item names
-- its product by YourProductId, matched against ProductId or InternalProductId): one product each for
-- SharedWorkspace (10) and MindViewOnline (25). The product numbers are this installation's own; put the
-- shop's numbers in their place.
INSERT INTO [CBApplications] ([Id], [AppId], [ProductId], [InternalProductId], [Upgrade], [UpgradedBy]) VALUES (1, 10, '1001', 'SharedWorkspace', 0, NULL)
GO
INSERT INTO [CBApplications] ([Id], [AppId], [ProductId], [InternalProductId], [Upgrade], [UpgradedBy]) VALUES (2, 25, '1002', 'MindViewOnline', 0, NULL)
GO
