-- Staging database to 1.1.0.0 (StagingDatabase.ExpectedVersion). staging_schema already creates
-- the 1.1 tables, so only the version is recorded; a later version is left as it is. Run in one
-- transaction.
UPDATE dbo.VersionInfo SET Version = N'1.1.0.0' WHERE Version = N'1.0.0.0'
GO
