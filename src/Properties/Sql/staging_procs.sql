-- Staging procedures. Run in one transaction. CREATE PROCEDURE must open its batch, but the
-- runner puts USE [<database>] before every batch, so each procedure is created by EXEC of a
-- constant string (quotes inside it are doubled). Each is dropped and created again; the role's
-- EXECUTE right is granted on the schema (staging_grant_access), so it is kept.
IF OBJECT_ID(N'dbo.InsertActivity', N'P') IS NOT NULL DROP PROCEDURE dbo.InsertActivity
EXEC (N'CREATE PROCEDURE dbo.InsertActivity
    @WebApplicationId uniqueidentifier,
    @SiteId uniqueidentifier,
    @WebId uniqueidentifier,
    @Url nvarchar(max) = NULL,
    @UserLogin nvarchar(512) = NULL,
    @DateTime datetime,
    @UserAgentString nvarchar(max) = NULL,
    @RibbonItemId uniqueidentifier,
    @RibbonItemLocale int,
    @ScopeKey nvarchar(max) = NULL,
    @SelectorKey nvarchar(max) = NULL,
    @RibbonProviderWebApplicationId uniqueidentifier,
    @RibbonProviderSiteId uniqueidentifier,
    @RibbonProviderWebId uniqueidentifier,
    @RibbonProviderListId uniqueidentifier,
    @RibbonProviderItemId int,
    @Source nvarchar(255) = NULL
AS
SET NOCOUNT ON;
INSERT dbo.Activity (WebApplicationId, SiteId, WebId, Url, UserLogin, [DateTime], UserAgentString,
    RibbonItemId, RibbonItemLocale, ScopeKey, SelectorKey, RibbonProviderWebApplicationId,
    RibbonProviderSiteId, RibbonProviderWebId, RibbonProviderListId, RibbonProviderItemId, Source)
VALUES (@WebApplicationId, @SiteId, @WebId, ISNULL(@Url, N''''), @UserLogin, @DateTime,
    ISNULL(@UserAgentString, N''''), @RibbonItemId, @RibbonItemLocale, @ScopeKey, @SelectorKey,
    @RibbonProviderWebApplicationId, @RibbonProviderSiteId, @RibbonProviderWebId,
    @RibbonProviderListId, @RibbonProviderItemId, ISNULL(@Source, N''''));')
GO
-- GetActivities and DeleteActivities both take the @count oldest rows by Id. READCOMMITTEDLOCK
-- makes both wait for an insert still in progress instead of reading past it (were the database
-- set to read committed snapshot), so they see the same rows.
IF OBJECT_ID(N'dbo.GetActivities', N'P') IS NOT NULL DROP PROCEDURE dbo.GetActivities
EXEC (N'CREATE PROCEDURE dbo.GetActivities
    @count int
AS
SET NOCOUNT ON;
SELECT TOP (@count) WebApplicationId, SiteId, WebId, Url, UserLogin, [DateTime], UserAgentString,
    RibbonItemId, RibbonItemLocale, ScopeKey, SelectorKey, RibbonProviderWebApplicationId,
    RibbonProviderSiteId, RibbonProviderWebId, RibbonProviderListId, RibbonProviderItemId, Source
FROM dbo.Activity WITH (READCOMMITTEDLOCK)
ORDER BY Id;')
GO
IF OBJECT_ID(N'dbo.DeleteActivities', N'P') IS NOT NULL DROP PROCEDURE dbo.DeleteActivities
EXEC (N'CREATE PROCEDURE dbo.DeleteActivities
    @count int
AS
SET NOCOUNT ON;
DELETE FROM dbo.Activity
WHERE Id IN (SELECT TOP (@count) Id FROM dbo.Activity WITH (READCOMMITTEDLOCK) ORDER BY Id);')
GO
IF OBJECT_ID(N'dbo.GetVersionInfo', N'P') IS NOT NULL DROP PROCEDURE dbo.GetVersionInfo
EXEC (N'CREATE PROCEDURE dbo.GetVersionInfo
AS
SET NOCOUNT ON;
SELECT TOP (1) Version FROM dbo.VersionInfo;')
GO
