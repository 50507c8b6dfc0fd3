-- Warehouse database to 1.2.0.0 (WarehouseDatabase.ExpectedVersion; the analytics page hides the
-- reports below it). warehouse_schema already creates the current tables, so only the version is
-- recorded; a later version is left as it is. Run in one transaction.
UPDATE dbo.VersionInfo SET Version = N'1.2.0.0' WHERE Version IN (N'1.0.0.0', N'1.1.0.0')
GO
