-- Staging database tables. Run in one transaction; each batch runs in the database. Safe to run
-- again: existing tables are kept.
IF OBJECT_ID(N'dbo.VersionInfo', N'U') IS NULL
    CREATE TABLE dbo.VersionInfo (Version nvarchar(32) NOT NULL)
GO
-- One row per help item click (InsertActivity); the timer job reads and deletes them oldest
-- first, by Id.
IF OBJECT_ID(N'dbo.Activity', N'U') IS NULL
    CREATE TABLE dbo.Activity (
        Id bigint IDENTITY(1, 1) NOT NULL CONSTRAINT PK_Activity PRIMARY KEY CLUSTERED,
        WebApplicationId uniqueidentifier NOT NULL,
        SiteId uniqueidentifier NOT NULL,
        WebId uniqueidentifier NOT NULL,
        Url nvarchar(max) NOT NULL,
        UserLogin nvarchar(512) NULL,
        [DateTime] datetime NOT NULL, -- UTC
        UserAgentString nvarchar(max) NOT NULL,
        RibbonItemId uniqueidentifier NOT NULL,
        RibbonItemLocale int NOT NULL,
        ScopeKey nvarchar(max) NULL,
        SelectorKey nvarchar(max) NULL,
        RibbonProviderWebApplicationId uniqueidentifier NOT NULL,
        RibbonProviderSiteId uniqueidentifier NOT NULL,
        RibbonProviderWebId uniqueidentifier NOT NULL,
        RibbonProviderListId uniqueidentifier NOT NULL,
        RibbonProviderItemId int NOT NULL,
        Source nvarchar(255) NOT NULL
    )
GO
