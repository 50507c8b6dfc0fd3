-- Warehouse procedures. Run in one transaction. CREATE PROCEDURE must open its batch, but the
-- runner puts USE [<database>] before every batch, so each object is created by EXEC of a
-- constant string (quotes inside it are doubled). Each is dropped and created again; the role's
-- EXECUTE right is granted on the schema (warehouse_grant_access), so it is kept.
--
-- Report buckets (AnalyticsService.AddEmptyEntries fills the gaps and matches bucket dates
-- exactly): they start at @StartDate and step by one day, 7 days or one month (each month step
-- from the previous start, as DateTime.AddMonths does there) while the start is not after
-- @EndDate; the last bucket ends one day after @EndDate, so the day starting at @EndDate counts.
-- The totals reports take the whole range as one bucket starting at @StartDate. A click row
-- holds one UTC day and counts in the bucket holding the middle of that day, so buckets that
-- start at a local midnight (a UTC time of day) get the UTC day they overlap most.
IF OBJECT_ID(N'dbo.ReportBuckets', N'TF') IS NOT NULL DROP FUNCTION dbo.ReportBuckets
EXEC (N'CREATE FUNCTION dbo.ReportBuckets (@StartDate datetime, @EndDate datetime, @Days int, @Months int)
RETURNS @Buckets TABLE (BucketStart datetime NOT NULL PRIMARY KEY, RowsFrom datetime NOT NULL, RowsTo datetime NOT NULL)
AS
BEGIN
    -- @Days = 0 and @Months = 0: one bucket for the whole range. RowsFrom/RowsTo bound the click
    -- rows'' [Date] (midnight): the bucket moved back by half a day.
    DECLARE @Start datetime = @StartDate, @Next datetime, @Stop datetime = DATEADD(day, 1, @EndDate);
    WHILE @Start <= @EndDate
    BEGIN
        SET @Next = CASE WHEN @Days = 0 AND @Months = 0 THEN @Stop
            ELSE DATEADD(month, @Months, DATEADD(day, @Days, @Start)) END;
        INSERT @Buckets (BucketStart, RowsFrom, RowsTo)
        VALUES (@Start, DATEADD(hour, -12, @Start), DATEADD(hour, -12, CASE WHEN @Next < @Stop THEN @Next ELSE @Stop END));
        SET @Start = @Next;
    END;
    RETURN;
END')
GO
IF OBJECT_ID(N'dbo.SetRibbonProvider', N'P') IS NOT NULL DROP PROCEDURE dbo.SetRibbonProvider
EXEC (N'CREATE PROCEDURE dbo.SetRibbonProvider
    @RibbonProviderId int = NULL,
    @WebApplicationId uniqueidentifier,
    @SiteId uniqueidentifier,
    @WebId uniqueidentifier,
    @ListId uniqueidentifier,
    @IsFarmHub bit,
    @IsWebApplicationHub bit
AS
SET NOCOUNT ON;
-- Without an id the provider is looked up by its list or added; the saved row is returned
-- (AnalyticsManagement reads it when it passed no id).
IF @RibbonProviderId IS NULL
    SELECT @RibbonProviderId = RibbonProviderId FROM dbo.RibbonProviders
    WHERE ListId = @ListId AND WebId = @WebId AND SiteId = @SiteId AND WebApplicationId = @WebApplicationId;
IF @RibbonProviderId IS NULL
BEGIN
    INSERT dbo.RibbonProviders (WebApplicationId, SiteId, WebId, ListId, IsFarmHub, IsWebApplicationHub)
    VALUES (@WebApplicationId, @SiteId, @WebId, @ListId, @IsFarmHub, @IsWebApplicationHub);
    SET @RibbonProviderId = SCOPE_IDENTITY();
END
ELSE
    UPDATE dbo.RibbonProviders
    SET WebApplicationId = @WebApplicationId, SiteId = @SiteId, WebId = @WebId, ListId = @ListId,
        IsFarmHub = @IsFarmHub, IsWebApplicationHub = @IsWebApplicationHub
    WHERE RibbonProviderId = @RibbonProviderId;
SELECT RibbonProviderId, WebApplicationId, SiteId, WebId, ListId, IsFarmHub, IsWebApplicationHub
FROM dbo.RibbonProviders WHERE RibbonProviderId = @RibbonProviderId;')
GO
IF OBJECT_ID(N'dbo.SetRibbonItem', N'P') IS NOT NULL DROP PROCEDURE dbo.SetRibbonItem
EXEC (N'CREATE PROCEDURE dbo.SetRibbonItem
    @RibbonProviderId int,
    @RibbonItemId uniqueidentifier,
    @RibbonItemLocale int,
    @RibbonItemTitle nvarchar(max) = NULL,
    @RibbonItemGroup nvarchar(max) = NULL,
    @RibbonItemLink nvarchar(max) = NULL,
    @RibbonItemDescription nvarchar(max) = NULL,
    @RibbonItemViewer nvarchar(max) = NULL,
    @SPItemId int,
    @LastModified datetime
AS
SET NOCOUNT ON;
SELECT @RibbonItemTitle = ISNULL(@RibbonItemTitle, N''''), @RibbonItemGroup = ISNULL(@RibbonItemGroup, N''''),
    @RibbonItemLink = ISNULL(@RibbonItemLink, N''''), @RibbonItemDescription = ISNULL(@RibbonItemDescription, N''''),
    @RibbonItemViewer = ISNULL(@RibbonItemViewer, N'''');
UPDATE dbo.RibbonItems
SET RibbonItemTitle = @RibbonItemTitle, RibbonItemGroup = @RibbonItemGroup, RibbonItemLink = @RibbonItemLink,
    RibbonItemDescription = @RibbonItemDescription, RibbonItemViewer = @RibbonItemViewer,
    SPItemId = @SPItemId, LastModified = @LastModified
WHERE RibbonProviderId = @RibbonProviderId AND RibbonItemId = @RibbonItemId AND RibbonItemLocale = @RibbonItemLocale;
IF @@ROWCOUNT = 0
    INSERT dbo.RibbonItems (RibbonProviderId, RibbonItemId, RibbonItemLocale, RibbonItemTitle, RibbonItemGroup,
        RibbonItemLink, RibbonItemDescription, RibbonItemViewer, SPItemId, LastModified)
    VALUES (@RibbonProviderId, @RibbonItemId, @RibbonItemLocale, @RibbonItemTitle, @RibbonItemGroup,
        @RibbonItemLink, @RibbonItemDescription, @RibbonItemViewer, @SPItemId, @LastModified);')
GO
IF OBJECT_ID(N'dbo.GetRibbonProviders', N'P') IS NOT NULL DROP PROCEDURE dbo.GetRibbonProviders
EXEC (N'CREATE PROCEDURE dbo.GetRibbonProviders
AS
SET NOCOUNT ON;
SELECT RibbonProviderId, WebApplicationId, SiteId, WebId, ListId, IsFarmHub, IsWebApplicationHub
FROM dbo.RibbonProviders;')
GO
IF OBJECT_ID(N'dbo.GetRibbonItems', N'P') IS NOT NULL DROP PROCEDURE dbo.GetRibbonItems
EXEC (N'CREATE PROCEDURE dbo.GetRibbonItems
AS
SET NOCOUNT ON;
SELECT RibbonProviderId, RibbonItemId, RibbonItemLocale, RibbonItemTitle, RibbonItemGroup, RibbonItemLink,
    RibbonItemDescription, RibbonItemViewer, SPItemId, LastModified
FROM dbo.RibbonItems;')
GO
-- SetClicks*: @Date is the UTC time of a click; the count is added to the row of the same key
-- and UTC day, or a row is added. Only the analytics timer job writes (one at a time).
IF OBJECT_ID(N'dbo.SetClicks', N'P') IS NOT NULL DROP PROCEDURE dbo.SetClicks
EXEC (N'CREATE PROCEDURE dbo.SetClicks
    @WebApplicationId uniqueidentifier,
    @SiteId uniqueidentifier,
    @RibbonItemLocale int,
    @Date datetime,
    @ClickCount bigint
AS
SET NOCOUNT ON;
SELECT @Date = CAST(@Date AS date);
UPDATE dbo.Clicks SET ClickCount = ClickCount + @ClickCount
WHERE [Date] = @Date AND SiteId = @SiteId AND WebApplicationId = @WebApplicationId
    AND RibbonItemLocale = @RibbonItemLocale;
IF @@ROWCOUNT = 0
    INSERT dbo.Clicks (WebApplicationId, SiteId, RibbonItemLocale, [Date], ClickCount)
    VALUES (@WebApplicationId, @SiteId, @RibbonItemLocale, @Date, @ClickCount);')
GO
IF OBJECT_ID(N'dbo.SetClicksByBrowser', N'P') IS NOT NULL DROP PROCEDURE dbo.SetClicksByBrowser
EXEC (N'CREATE PROCEDURE dbo.SetClicksByBrowser
    @WebApplicationId uniqueidentifier,
    @SiteId uniqueidentifier,
    @RibbonItemLocale int,
    @Browser nvarchar(255) = NULL,
    @Version int,
    @Date datetime,
    @ClickCount bigint
AS
SET NOCOUNT ON;
SELECT @Date = CAST(@Date AS date), @Browser = ISNULL(@Browser, N'''');
UPDATE dbo.ClicksByBrowser SET ClickCount = ClickCount + @ClickCount
WHERE [Date] = @Date AND SiteId = @SiteId AND WebApplicationId = @WebApplicationId
    AND RibbonItemLocale = @RibbonItemLocale AND Browser = @Browser AND Version = @Version;
IF @@ROWCOUNT = 0
    INSERT dbo.ClicksByBrowser (WebApplicationId, SiteId, RibbonItemLocale, Browser, Version, [Date], ClickCount)
    VALUES (@WebApplicationId, @SiteId, @RibbonItemLocale, @Browser, @Version, @Date, @ClickCount);')
GO
IF OBJECT_ID(N'dbo.SetClicksByContent', N'P') IS NOT NULL DROP PROCEDURE dbo.SetClicksByContent
EXEC (N'CREATE PROCEDURE dbo.SetClicksByContent
    @WebApplicationId uniqueidentifier,
    @SiteId uniqueidentifier,
    @RibbonItemLocale int,
    @WebId uniqueidentifier,
    @Url nvarchar(max) = NULL,
    @Date datetime,
    @ClickCount bigint
AS
SET NOCOUNT ON;
SELECT @Date = CAST(@Date AS date), @Url = ISNULL(@Url, N'''');
UPDATE dbo.ClicksByContent SET ClickCount = ClickCount + @ClickCount
WHERE [Date] = @Date AND SiteId = @SiteId AND WebApplicationId = @WebApplicationId
    AND RibbonItemLocale = @RibbonItemLocale AND WebId = @WebId AND Url = @Url;
IF @@ROWCOUNT = 0
    INSERT dbo.ClicksByContent (WebApplicationId, SiteId, RibbonItemLocale, WebId, Url, [Date], ClickCount)
    VALUES (@WebApplicationId, @SiteId, @RibbonItemLocale, @WebId, @Url, @Date, @ClickCount);')
GO
IF OBJECT_ID(N'dbo.SetClicksByItem', N'P') IS NOT NULL DROP PROCEDURE dbo.SetClicksByItem
EXEC (N'CREATE PROCEDURE dbo.SetClicksByItem
    @WebApplicationId uniqueidentifier,
    @SiteId uniqueidentifier,
    @RibbonItemLocale int,
    @RibbonProviderId int,
    @RibbonItemId uniqueidentifier,
    @Date datetime,
    @ClickCount bigint
AS
SET NOCOUNT ON;
SELECT @Date = CAST(@Date AS date);
UPDATE dbo.ClicksByItem SET ClickCount = ClickCount + @ClickCount
WHERE [Date] = @Date AND SiteId = @SiteId AND WebApplicationId = @WebApplicationId
    AND RibbonItemLocale = @RibbonItemLocale AND RibbonProviderId = @RibbonProviderId AND RibbonItemId = @RibbonItemId;
IF @@ROWCOUNT = 0
    INSERT dbo.ClicksByItem (WebApplicationId, SiteId, RibbonItemLocale, RibbonProviderId, RibbonItemId, [Date], ClickCount)
    VALUES (@WebApplicationId, @SiteId, @RibbonItemLocale, @RibbonProviderId, @RibbonItemId, @Date, @ClickCount);')
GO
IF OBJECT_ID(N'dbo.SetClicksByScope', N'P') IS NOT NULL DROP PROCEDURE dbo.SetClicksByScope
EXEC (N'CREATE PROCEDURE dbo.SetClicksByScope
    @WebApplicationId uniqueidentifier,
    @SiteId uniqueidentifier,
    @RibbonItemLocale int,
    @ScopeKey nvarchar(max) = NULL,
    @Date datetime,
    @ClickCount bigint
AS
SET NOCOUNT ON;
SELECT @Date = CAST(@Date AS date), @ScopeKey = ISNULL(@ScopeKey, N'''');
UPDATE dbo.ClicksByScope SET ClickCount = ClickCount + @ClickCount
WHERE [Date] = @Date AND SiteId = @SiteId AND WebApplicationId = @WebApplicationId
    AND RibbonItemLocale = @RibbonItemLocale AND ScopeKey = @ScopeKey;
IF @@ROWCOUNT = 0
    INSERT dbo.ClicksByScope (WebApplicationId, SiteId, RibbonItemLocale, ScopeKey, [Date], ClickCount)
    VALUES (@WebApplicationId, @SiteId, @RibbonItemLocale, @ScopeKey, @Date, @ClickCount);')
GO
IF OBJECT_ID(N'dbo.SetClicksBySelector', N'P') IS NOT NULL DROP PROCEDURE dbo.SetClicksBySelector
EXEC (N'CREATE PROCEDURE dbo.SetClicksBySelector
    @WebApplicationId uniqueidentifier,
    @SiteId uniqueidentifier,
    @RibbonItemLocale int,
    @SelectorKey nvarchar(max) = NULL,
    @Date datetime,
    @ClickCount bigint
AS
SET NOCOUNT ON;
SELECT @Date = CAST(@Date AS date), @SelectorKey = ISNULL(@SelectorKey, N'''');
UPDATE dbo.ClicksBySelector SET ClickCount = ClickCount + @ClickCount
WHERE [Date] = @Date AND SiteId = @SiteId AND WebApplicationId = @WebApplicationId
    AND RibbonItemLocale = @RibbonItemLocale AND SelectorKey = @SelectorKey;
IF @@ROWCOUNT = 0
    INSERT dbo.ClicksBySelector (WebApplicationId, SiteId, RibbonItemLocale, SelectorKey, [Date], ClickCount)
    VALUES (@WebApplicationId, @SiteId, @RibbonItemLocale, @SelectorKey, @Date, @ClickCount);')
GO
IF OBJECT_ID(N'dbo.SetClicksBySource', N'P') IS NOT NULL DROP PROCEDURE dbo.SetClicksBySource
EXEC (N'CREATE PROCEDURE dbo.SetClicksBySource
    @WebApplicationId uniqueidentifier,
    @SiteId uniqueidentifier,
    @RibbonItemLocale int,
    @Source nvarchar(255) = NULL,
    @Date datetime,
    @ClickCount bigint
AS
SET NOCOUNT ON;
SELECT @Date = CAST(@Date AS date), @Source = ISNULL(@Source, N'''');
UPDATE dbo.ClicksBySource SET ClickCount = ClickCount + @ClickCount
WHERE [Date] = @Date AND SiteId = @SiteId AND WebApplicationId = @WebApplicationId
    AND RibbonItemLocale = @RibbonItemLocale AND Source = @Source;
IF @@ROWCOUNT = 0
    INSERT dbo.ClicksBySource (WebApplicationId, SiteId, RibbonItemLocale, Source, [Date], ClickCount)
    VALUES (@WebApplicationId, @SiteId, @RibbonItemLocale, @Source, @Date, @ClickCount);')
GO
IF OBJECT_ID(N'dbo.SetClicksByUser', N'P') IS NOT NULL DROP PROCEDURE dbo.SetClicksByUser
EXEC (N'CREATE PROCEDURE dbo.SetClicksByUser
    @WebApplicationId uniqueidentifier,
    @SiteId uniqueidentifier,
    @RibbonItemLocale int,
    @UserLogin nvarchar(512) = NULL,
    @Date datetime,
    @ClickCount bigint
AS
SET NOCOUNT ON;
SELECT @Date = CAST(@Date AS date), @UserLogin = ISNULL(@UserLogin, N'''');
UPDATE dbo.ClicksByUser SET ClickCount = ClickCount + @ClickCount
WHERE [Date] = @Date AND SiteId = @SiteId AND WebApplicationId = @WebApplicationId
    AND RibbonItemLocale = @RibbonItemLocale AND UserLogin = @UserLogin;
IF @@ROWCOUNT = 0
    INSERT dbo.ClicksByUser (WebApplicationId, SiteId, RibbonItemLocale, UserLogin, [Date], ClickCount)
    VALUES (@WebApplicationId, @SiteId, @RibbonItemLocale, @UserLogin, @Date, @ClickCount);')
GO
-- Reports: @WebApplicationId, @SiteId and @RibbonItemLocale NULL mean all. One row per web
-- application, site, key and bucket; [Date] is the bucket start.
IF OBJECT_ID(N'dbo.GetClicks', N'P') IS NOT NULL DROP PROCEDURE dbo.GetClicks
EXEC (N'CREATE PROCEDURE dbo.GetClicks
    @StartDate datetime,
    @EndDate datetime,
    @WebApplicationId uniqueidentifier = NULL,
    @SiteId uniqueidentifier = NULL,
    @RibbonItemLocale int = NULL,
    @Days int = 1,
    @Months int = 0
AS
SET NOCOUNT ON;
SELECT c.WebApplicationId, c.SiteId, b.BucketStart AS [Date], SUM(c.ClickCount) AS ClickCount
FROM dbo.ReportBuckets(@StartDate, @EndDate, @Days, @Months) b
JOIN dbo.Clicks c ON c.[Date] >= b.RowsFrom AND c.[Date] < b.RowsTo
WHERE (@WebApplicationId IS NULL OR c.WebApplicationId = @WebApplicationId)
    AND (@SiteId IS NULL OR c.SiteId = @SiteId)
    AND (@RibbonItemLocale IS NULL OR c.RibbonItemLocale = @RibbonItemLocale)
GROUP BY c.WebApplicationId, c.SiteId, b.BucketStart;')
GO
IF OBJECT_ID(N'dbo.GetClicksByWeek', N'P') IS NOT NULL DROP PROCEDURE dbo.GetClicksByWeek
EXEC (N'CREATE PROCEDURE dbo.GetClicksByWeek
    @StartDate datetime,
    @EndDate datetime,
    @WebApplicationId uniqueidentifier = NULL,
    @SiteId uniqueidentifier = NULL,
    @RibbonItemLocale int = NULL
AS
EXEC dbo.GetClicks @StartDate, @EndDate, @WebApplicationId, @SiteId, @RibbonItemLocale, 7, 0;')
GO
IF OBJECT_ID(N'dbo.GetClicksByMonth', N'P') IS NOT NULL DROP PROCEDURE dbo.GetClicksByMonth
EXEC (N'CREATE PROCEDURE dbo.GetClicksByMonth
    @StartDate datetime,
    @EndDate datetime,
    @WebApplicationId uniqueidentifier = NULL,
    @SiteId uniqueidentifier = NULL,
    @RibbonItemLocale int = NULL
AS
EXEC dbo.GetClicks @StartDate, @EndDate, @WebApplicationId, @SiteId, @RibbonItemLocale, 0, 1;')
GO
IF OBJECT_ID(N'dbo.GetClicksByBrowser', N'P') IS NOT NULL DROP PROCEDURE dbo.GetClicksByBrowser
EXEC (N'CREATE PROCEDURE dbo.GetClicksByBrowser
    @StartDate datetime,
    @EndDate datetime,
    @WebApplicationId uniqueidentifier = NULL,
    @SiteId uniqueidentifier = NULL,
    @RibbonItemLocale int = NULL,
    @Days int = 1,
    @Months int = 0
AS
SET NOCOUNT ON;
SELECT c.WebApplicationId, c.SiteId, c.Browser, c.Version, b.BucketStart AS [Date], SUM(c.ClickCount) AS ClickCount
FROM dbo.ReportBuckets(@StartDate, @EndDate, @Days, @Months) b
JOIN dbo.ClicksByBrowser c ON c.[Date] >= b.RowsFrom AND c.[Date] < b.RowsTo
WHERE (@WebApplicationId IS NULL OR c.WebApplicationId = @WebApplicationId)
    AND (@SiteId IS NULL OR c.SiteId = @SiteId)
    AND (@RibbonItemLocale IS NULL OR c.RibbonItemLocale = @RibbonItemLocale)
GROUP BY c.WebApplicationId, c.SiteId, c.Browser, c.Version, b.BucketStart;')
GO
IF OBJECT_ID(N'dbo.GetClicksByBrowserByWeek', N'P') IS NOT NULL DROP PROCEDURE dbo.GetClicksByBrowserByWeek
EXEC (N'CREATE PROCEDURE dbo.GetClicksByBrowserByWeek
    @StartDate datetime,
    @EndDate datetime,
    @WebApplicationId uniqueidentifier = NULL,
    @SiteId uniqueidentifier = NULL,
    @RibbonItemLocale int = NULL
AS
EXEC dbo.GetClicksByBrowser @StartDate, @EndDate, @WebApplicationId, @SiteId, @RibbonItemLocale, 7, 0;')
GO
IF OBJECT_ID(N'dbo.GetClicksByBrowserByMonth', N'P') IS NOT NULL DROP PROCEDURE dbo.GetClicksByBrowserByMonth
EXEC (N'CREATE PROCEDURE dbo.GetClicksByBrowserByMonth
    @StartDate datetime,
    @EndDate datetime,
    @WebApplicationId uniqueidentifier = NULL,
    @SiteId uniqueidentifier = NULL,
    @RibbonItemLocale int = NULL
AS
EXEC dbo.GetClicksByBrowser @StartDate, @EndDate, @WebApplicationId, @SiteId, @RibbonItemLocale, 0, 1;')
GO
IF OBJECT_ID(N'dbo.GetClicksByScope', N'P') IS NOT NULL DROP PROCEDURE dbo.GetClicksByScope
EXEC (N'CREATE PROCEDURE dbo.GetClicksByScope
    @StartDate datetime,
    @EndDate datetime,
    @WebApplicationId uniqueidentifier = NULL,
    @SiteId uniqueidentifier = NULL,
    @RibbonItemLocale int = NULL,
    @Days int = 1,
    @Months int = 0
AS
SET NOCOUNT ON;
SELECT c.WebApplicationId, c.SiteId, c.ScopeKey, b.BucketStart AS [Date], SUM(c.ClickCount) AS ClickCount
FROM dbo.ReportBuckets(@StartDate, @EndDate, @Days, @Months) b
JOIN dbo.ClicksByScope c ON c.[Date] >= b.RowsFrom AND c.[Date] < b.RowsTo
WHERE (@WebApplicationId IS NULL OR c.WebApplicationId = @WebApplicationId)
    AND (@SiteId IS NULL OR c.SiteId = @SiteId)
    AND (@RibbonItemLocale IS NULL OR c.RibbonItemLocale = @RibbonItemLocale)
GROUP BY c.WebApplicationId, c.SiteId, c.ScopeKey, b.BucketStart;')
GO
IF OBJECT_ID(N'dbo.GetClicksByScopeByWeek', N'P') IS NOT NULL DROP PROCEDURE dbo.GetClicksByScopeByWeek
EXEC (N'CREATE PROCEDURE dbo.GetClicksByScopeByWeek
    @StartDate datetime,
    @EndDate datetime,
    @WebApplicationId uniqueidentifier = NULL,
    @SiteId uniqueidentifier = NULL,
    @RibbonItemLocale int = NULL
AS
EXEC dbo.GetClicksByScope @StartDate, @EndDate, @WebApplicationId, @SiteId, @RibbonItemLocale, 7, 0;')
GO
IF OBJECT_ID(N'dbo.GetClicksByScopeByMonth', N'P') IS NOT NULL DROP PROCEDURE dbo.GetClicksByScopeByMonth
EXEC (N'CREATE PROCEDURE dbo.GetClicksByScopeByMonth
    @StartDate datetime,
    @EndDate datetime,
    @WebApplicationId uniqueidentifier = NULL,
    @SiteId uniqueidentifier = NULL,
    @RibbonItemLocale int = NULL
AS
EXEC dbo.GetClicksByScope @StartDate, @EndDate, @WebApplicationId, @SiteId, @RibbonItemLocale, 0, 1;')
GO
IF OBJECT_ID(N'dbo.GetClicksBySelector', N'P') IS NOT NULL DROP PROCEDURE dbo.GetClicksBySelector
EXEC (N'CREATE PROCEDURE dbo.GetClicksBySelector
    @StartDate datetime,
    @EndDate datetime,
    @WebApplicationId uniqueidentifier = NULL,
    @SiteId uniqueidentifier = NULL,
    @RibbonItemLocale int = NULL,
    @Days int = 1,
    @Months int = 0
AS
SET NOCOUNT ON;
SELECT c.WebApplicationId, c.SiteId, c.SelectorKey, b.BucketStart AS [Date], SUM(c.ClickCount) AS ClickCount
FROM dbo.ReportBuckets(@StartDate, @EndDate, @Days, @Months) b
JOIN dbo.ClicksBySelector c ON c.[Date] >= b.RowsFrom AND c.[Date] < b.RowsTo
WHERE (@WebApplicationId IS NULL OR c.WebApplicationId = @WebApplicationId)
    AND (@SiteId IS NULL OR c.SiteId = @SiteId)
    AND (@RibbonItemLocale IS NULL OR c.RibbonItemLocale = @RibbonItemLocale)
GROUP BY c.WebApplicationId, c.SiteId, c.SelectorKey, b.BucketStart;')
GO
IF OBJECT_ID(N'dbo.GetClicksBySelectorByWeek', N'P') IS NOT NULL DROP PROCEDURE dbo.GetClicksBySelectorByWeek
EXEC (N'CREATE PROCEDURE dbo.GetClicksBySelectorByWeek
    @StartDate datetime,
    @EndDate datetime,
    @WebApplicationId uniqueidentifier = NULL,
    @SiteId uniqueidentifier = NULL,
    @RibbonItemLocale int = NULL
AS
EXEC dbo.GetClicksBySelector @StartDate, @EndDate, @WebApplicationId, @SiteId, @RibbonItemLocale, 7, 0;')
GO
IF OBJECT_ID(N'dbo.GetClicksBySelectorByMonth', N'P') IS NOT NULL DROP PROCEDURE dbo.GetClicksBySelectorByMonth
EXEC (N'CREATE PROCEDURE dbo.GetClicksBySelectorByMonth
    @StartDate datetime,
    @EndDate datetime,
    @WebApplicationId uniqueidentifier = NULL,
    @SiteId uniqueidentifier = NULL,
    @RibbonItemLocale int = NULL
AS
EXEC dbo.GetClicksBySelector @StartDate, @EndDate, @WebApplicationId, @SiteId, @RibbonItemLocale, 0, 1;')
GO
IF OBJECT_ID(N'dbo.GetClicksBySource', N'P') IS NOT NULL DROP PROCEDURE dbo.GetClicksBySource
EXEC (N'CREATE PROCEDURE dbo.GetClicksBySource
    @StartDate datetime,
    @EndDate datetime,
    @WebApplicationId uniqueidentifier = NULL,
    @SiteId uniqueidentifier = NULL,
    @RibbonItemLocale int = NULL,
    @Days int = 1,
    @Months int = 0
AS
SET NOCOUNT ON;
SELECT c.WebApplicationId, c.SiteId, c.Source, b.BucketStart AS [Date], SUM(c.ClickCount) AS ClickCount
FROM dbo.ReportBuckets(@StartDate, @EndDate, @Days, @Months) b
JOIN dbo.ClicksBySource c ON c.[Date] >= b.RowsFrom AND c.[Date] < b.RowsTo
WHERE (@WebApplicationId IS NULL OR c.WebApplicationId = @WebApplicationId)
    AND (@SiteId IS NULL OR c.SiteId = @SiteId)
    AND (@RibbonItemLocale IS NULL OR c.RibbonItemLocale = @RibbonItemLocale)
GROUP BY c.WebApplicationId, c.SiteId, c.Source, b.BucketStart;')
GO
IF OBJECT_ID(N'dbo.GetClicksBySourceByWeek', N'P') IS NOT NULL DROP PROCEDURE dbo.GetClicksBySourceByWeek
EXEC (N'CREATE PROCEDURE dbo.GetClicksBySourceByWeek
    @StartDate datetime,
    @EndDate datetime,
    @WebApplicationId uniqueidentifier = NULL,
    @SiteId uniqueidentifier = NULL,
    @RibbonItemLocale int = NULL
AS
EXEC dbo.GetClicksBySource @StartDate, @EndDate, @WebApplicationId, @SiteId, @RibbonItemLocale, 7, 0;')
GO
IF OBJECT_ID(N'dbo.GetClicksBySourceByMonth', N'P') IS NOT NULL DROP PROCEDURE dbo.GetClicksBySourceByMonth
EXEC (N'CREATE PROCEDURE dbo.GetClicksBySourceByMonth
    @StartDate datetime,
    @EndDate datetime,
    @WebApplicationId uniqueidentifier = NULL,
    @SiteId uniqueidentifier = NULL,
    @RibbonItemLocale int = NULL
AS
EXEC dbo.GetClicksBySource @StartDate, @EndDate, @WebApplicationId, @SiteId, @RibbonItemLocale, 0, 1;')
GO
IF OBJECT_ID(N'dbo.GetClicksByContent', N'P') IS NOT NULL DROP PROCEDURE dbo.GetClicksByContent
EXEC (N'CREATE PROCEDURE dbo.GetClicksByContent
    @StartDate datetime,
    @EndDate datetime,
    @WebApplicationId uniqueidentifier = NULL,
    @SiteId uniqueidentifier = NULL,
    @RibbonItemLocale int = NULL
AS
SET NOCOUNT ON;
SELECT c.WebApplicationId, c.SiteId, c.WebId, c.Url, b.BucketStart AS [Date], SUM(c.ClickCount) AS ClickCount
FROM dbo.ReportBuckets(@StartDate, @EndDate, 0, 0) b
JOIN dbo.ClicksByContent c ON c.[Date] >= b.RowsFrom AND c.[Date] < b.RowsTo
WHERE (@WebApplicationId IS NULL OR c.WebApplicationId = @WebApplicationId)
    AND (@SiteId IS NULL OR c.SiteId = @SiteId)
    AND (@RibbonItemLocale IS NULL OR c.RibbonItemLocale = @RibbonItemLocale)
GROUP BY c.WebApplicationId, c.SiteId, c.WebId, c.Url, b.BucketStart;')
GO
IF OBJECT_ID(N'dbo.GetClicksByItem', N'P') IS NOT NULL DROP PROCEDURE dbo.GetClicksByItem
EXEC (N'CREATE PROCEDURE dbo.GetClicksByItem
    @StartDate datetime,
    @EndDate datetime,
    @WebApplicationId uniqueidentifier = NULL,
    @SiteId uniqueidentifier = NULL,
    @RibbonItemLocale int = NULL
AS
SET NOCOUNT ON;
SELECT c.WebApplicationId, c.SiteId, c.RibbonProviderId, c.RibbonItemId, c.RibbonItemLocale, b.BucketStart AS [Date], SUM(c.ClickCount) AS ClickCount
FROM dbo.ReportBuckets(@StartDate, @EndDate, 0, 0) b
JOIN dbo.ClicksByItem c ON c.[Date] >= b.RowsFrom AND c.[Date] < b.RowsTo
WHERE (@WebApplicationId IS NULL OR c.WebApplicationId = @WebApplicationId)
    AND (@SiteId IS NULL OR c.SiteId = @SiteId)
    AND (@RibbonItemLocale IS NULL OR c.RibbonItemLocale = @RibbonItemLocale)
GROUP BY c.WebApplicationId, c.SiteId, c.RibbonProviderId, c.RibbonItemId, c.RibbonItemLocale, b.BucketStart;')
GO
IF OBJECT_ID(N'dbo.GetClicksByUser', N'P') IS NOT NULL DROP PROCEDURE dbo.GetClicksByUser
EXEC (N'CREATE PROCEDURE dbo.GetClicksByUser
    @StartDate datetime,
    @EndDate datetime,
    @WebApplicationId uniqueidentifier = NULL,
    @SiteId uniqueidentifier = NULL,
    @RibbonItemLocale int = NULL,
    @UserLogin nvarchar(512) = NULL
AS
SET NOCOUNT ON;
SELECT c.WebApplicationId, c.SiteId, c.UserLogin, b.BucketStart AS [Date], SUM(c.ClickCount) AS ClickCount
FROM dbo.ReportBuckets(@StartDate, @EndDate, 0, 0) b
JOIN dbo.ClicksByUser c ON c.[Date] >= b.RowsFrom AND c.[Date] < b.RowsTo
WHERE (@WebApplicationId IS NULL OR c.WebApplicationId = @WebApplicationId)
    AND (@SiteId IS NULL OR c.SiteId = @SiteId)
    AND (@RibbonItemLocale IS NULL OR c.RibbonItemLocale = @RibbonItemLocale)
    AND (@UserLogin IS NULL OR c.UserLogin = @UserLogin)
GROUP BY c.WebApplicationId, c.SiteId, c.UserLogin, b.BucketStart;')
GO
IF OBJECT_ID(N'dbo.GetVersionInfo', N'P') IS NOT NULL DROP PROCEDURE dbo.GetVersionInfo
EXEC (N'CREATE PROCEDURE dbo.GetVersionInfo
AS
SET NOCOUNT ON;
SELECT TOP (1) Version FROM dbo.VersionInfo;')
GO
