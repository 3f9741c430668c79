-- Drops every foreign key, so that the tables can then be dropped in any order (014's EmptyDatabase).
-- One line: 014 runs this file through SqlExecutor, which sends each line ending in ';' as its own batch, and @sql must stay in one batch.
DECLARE @sql NVARCHAR(MAX) = N''; SELECT @sql = @sql + N'ALTER TABLE [' + TABLE_NAME + N'] DROP CONSTRAINT [' + CONSTRAINT_NAME + N'];' FROM INFORMATION_SCHEMA.TABLE_CONSTRAINTS WHERE CONSTRAINT_TYPE = 'FOREIGN KEY'; EXEC sp_executesql @sql;
