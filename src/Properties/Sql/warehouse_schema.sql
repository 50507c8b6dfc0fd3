-- Warehouse database tables. Run in one transaction; each batch runs in the database. Safe to run
-- again: existing tables are kept.
IF OBJECT_ID(N'dbo.VersionInfo', N'U') IS NULL
    CREATE TABLE dbo.VersionInfo (Version nvarchar(32) NOT NULL)
GO
-- A help items list that clicked items came from.
IF OBJECT_ID(N'dbo.RibbonProviders', N'U') IS NULL
    CREATE TABLE dbo.RibbonProviders (
        RibbonProviderId int IDENTITY(1, 1) NOT NULL CONSTRAINT PK_RibbonProviders PRIMARY KEY,
        WebApplicationId uniqueidentifier NOT NULL,
        SiteId uniqueidentifier NOT NULL,
        WebId uniqueidentifier NOT NULL,
        ListId uniqueidentifier NOT NULL,
        IsFarmHub bit NOT NULL,
        IsWebApplicationHub bit NOT NULL,
        CONSTRAINT UQ_RibbonProviders UNIQUE (ListId, WebId, SiteId, WebApplicationId)
    )
GO
-- The texts of a clicked help item in one locale, as of its last modification.
IF OBJECT_ID(N'dbo.RibbonItems', N'U') IS NULL
    CREATE TABLE dbo.RibbonItems (
        RibbonProviderId int NOT NULL,
        RibbonItemId uniqueidentifier NOT NULL,
        RibbonItemLocale int NOT NULL,
        RibbonItemTitle nvarchar(max) NOT NULL,
        RibbonItemGroup nvarchar(max) NOT NULL,
        RibbonItemLink nvarchar(max) NOT NULL,
        RibbonItemDescription nvarchar(max) NOT NULL,
        RibbonItemViewer nvarchar(max) NOT NULL,
        SPItemId int NOT NULL,
        LastModified datetime NOT NULL, -- UTC
        CONSTRAINT PK_RibbonItems PRIMARY KEY (RibbonProviderId, RibbonItemId, RibbonItemLocale)
    )
GO
-- Click counts: one row per UTC day ([Date] at midnight) and key; SetClicks* add to it.
IF OBJECT_ID(N'dbo.Clicks', N'U') IS NULL
    CREATE TABLE dbo.Clicks (
        WebApplicationId uniqueidentifier NOT NULL,
        SiteId uniqueidentifier NOT NULL,
        RibbonItemLocale int NOT NULL,
        [Date] datetime NOT NULL,
        ClickCount bigint NOT NULL,
        INDEX IX_Clicks CLUSTERED ([Date], SiteId)
    )
GO
IF OBJECT_ID(N'dbo.ClicksByBrowser', N'U') IS NULL
    CREATE TABLE dbo.ClicksByBrowser (
        WebApplicationId uniqueidentifier NOT NULL,
        SiteId uniqueidentifier NOT NULL,
        RibbonItemLocale int NOT NULL,
        Browser nvarchar(255) NOT NULL,
        Version smallint NOT NULL,
        [Date] datetime NOT NULL,
        ClickCount bigint NOT NULL,
        INDEX IX_ClicksByBrowser CLUSTERED ([Date], SiteId)
    )
GO
IF OBJECT_ID(N'dbo.ClicksByContent', N'U') IS NULL
    CREATE TABLE dbo.ClicksByContent (
        WebApplicationId uniqueidentifier NOT NULL,
        SiteId uniqueidentifier NOT NULL,
        WebId uniqueidentifier NOT NULL,
        RibbonItemLocale int NOT NULL,
        Url nvarchar(max) NOT NULL,
        [Date] datetime NOT NULL,
        ClickCount bigint NOT NULL,
        INDEX IX_ClicksByContent CLUSTERED ([Date], SiteId)
    )
GO
IF OBJECT_ID(N'dbo.ClicksByItem', N'U') IS NULL
    CREATE TABLE dbo.ClicksByItem (
        WebApplicationId uniqueidentifier NOT NULL,
        SiteId uniqueidentifier NOT NULL,
        RibbonProviderId int NOT NULL,
        RibbonItemId uniqueidentifier NOT NULL,
        RibbonItemLocale int NOT NULL,
        [Date] datetime NOT NULL,
        ClickCount bigint NOT NULL,
        INDEX IX_ClicksByItem CLUSTERED ([Date], SiteId)
    )
GO
IF OBJECT_ID(N'dbo.ClicksByScope', N'U') IS NULL
    CREATE TABLE dbo.ClicksByScope (
        WebApplicationId uniqueidentifier NOT NULL,
        SiteId uniqueidentifier NOT NULL,
        RibbonItemLocale int NOT NULL,
        ScopeKey nvarchar(max) NOT NULL,
        [Date] datetime NOT NULL,
        ClickCount bigint NOT NULL,
        INDEX IX_ClicksByScope CLUSTERED ([Date], SiteId)
    )
GO
IF OBJECT_ID(N'dbo.ClicksBySelector', N'U') IS NULL
    CREATE TABLE dbo.ClicksBySelector (
        WebApplicationId uniqueidentifier NOT NULL,
        SiteId uniqueidentifier NOT NULL,
        RibbonItemLocale int NOT NULL,
        SelectorKey nvarchar(max) NOT NULL,
        [Date] datetime NOT NULL,
        ClickCount bigint NOT NULL,
        INDEX IX_ClicksBySelector CLUSTERED ([Date], SiteId)
    )
GO
IF OBJECT_ID(N'dbo.ClicksBySource', N'U') IS NULL
    CREATE TABLE dbo.ClicksBySource (
        WebApplicationId uniqueidentifier NOT NULL,
        SiteId uniqueidentifier NOT NULL,
        RibbonItemLocale int NOT NULL,
        Source nvarchar(255) NOT NULL,
        [Date] datetime NOT NULL,
        ClickCount bigint NOT NULL,
        INDEX IX_ClicksBySource CLUSTERED ([Date], SiteId)
    )
GO
IF OBJECT_ID(N'dbo.ClicksByUser', N'U') IS NULL
    CREATE TABLE dbo.ClicksByUser (
        WebApplicationId uniqueidentifier NOT NULL,
        SiteId uniqueidentifier NOT NULL,
        RibbonItemLocale int NOT NULL,
        UserLogin nvarchar(512) NOT NULL,
        [Date] datetime NOT NULL,
        ClickCount bigint NOT NULL,
        INDEX IX_ClicksByUser CLUSTERED ([Date], SiteId)
    )
GO
