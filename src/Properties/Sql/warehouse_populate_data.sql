-- Seeds the warehouse database: the version row a new database starts with (the upgrade scripts
-- raise it). Run in one transaction.
IF NOT EXISTS (SELECT * FROM dbo.VersionInfo)
    INSERT dbo.VersionInfo (Version) VALUES (N'1.0.0.0')
GO
