/*
 * Stores click activity in the Activity table and builds the analytics reports from it with
 * hand-written SQL over SqlClient. AddActivity inserts one row per call. Each Get method opens its
 * own connection, filters by date range, web application, site and locale, and maps reader columns
 * by position into the nested DataContract classes. The chart methods bucket rows by day of month,
 * month or weekday according to RangeGroupType. The table methods first run a count query, then a
 * ROW_NUMBER query whose wanted page is cut out in C#, and wrap the rows in PagedData. Caller sort
 * text is passed through GetSafeSortField before it is spliced into SQL.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using ZentaRel.RenmeTo.Utilities;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data.SqlClient;
using System.Runtime.Serialization;
using System.Text;
using System.Text.RegularExpressions;

namespace ZentaRel.RenmeTo.Data.ActivityData
{
    public partial class ActivityData
    {
        /// <summary>
        /// Inserts one Activity row. The column list, the VALUES list and the parameters below pair
        /// up by name, so a new column needs an entry in all three places.
        /// </summary>
        public static void AddActivity(AddActivityInputData data)
        {
            // The using block disposes the connection on every exit path, including when
            // ExecuteNonQuery throws.
            using (SqlConnection conn = new SqlConnection(WebAppManager.GetRenmeToDatabaseConnectionString()))
            {
                SqlCommand comm = new SqlCommand("INSERT INTO [Activity] " +
                    "([IDVisit], [DateTime], [Locale], [Source], [Version], [Type], [LinkHref], [LinkText], [Selector], [ServerName], [SiteUrl], [UserDisplayName], [UserLogonName], [UserEmail], [ServerUrl], [SiteId], [WebApplicationId], [ParentId], [ParentList], [ParentListUrl], [ParentItemTitle], [ClientBrowser], [ClientIP], [SessionID], [RuleName]) " +
                    "VALUES (@IDVisit, @DateTime, @Locale, @Source, @Version, @Type, @LinkHref, @LinkText, @Selector, @ServerName, @SiteUrl, @UserDisplayName, @UserLogonName, @UserEmail, @ServerUrl, @SiteId, @WebApplicationId, @ParentId, @ParentList, @ParentListUrl, @ParentItemTitle, @ClientBrowser, @ClientIP, @SessionID, @RuleName)", conn);

                // SqlClient binds text-command parameters by name, so the order of these Add calls
                // does not have to follow the column list.
                comm.Parameters.Add(new SqlParameter("@IDVisit", data.IDVisit));
                comm.Parameters.Add(new SqlParameter("@Locale", data.Locale));
                // The DateTime column receives data.Date.
                comm.Parameters.Add(new SqlParameter("@DateTime", data.Date));
                // Enums are stored as their integer values. The report queries filter on those
                // numbers, such as Type 0, or Source 1, 2 or 3.
                comm.Parameters.Add(new SqlParameter("@Source", (int)data.Source));
                comm.Parameters.Add(new SqlParameter("@Version", data.Version));
                // MenuType's integer goes into the Type column. The reports read Type 0 rows, and
                // GetClicksByScope also reads Type 1.
                comm.Parameters.Add(new SqlParameter("@Type", (int)data.MenuType));
                comm.Parameters.Add(new SqlParameter("@LinkHref", data.LinkHref));
                comm.Parameters.Add(new SqlParameter("@LinkText", data.LinkText));
                comm.Parameters.Add(new SqlParameter("@Selector", data.Selector));
                comm.Parameters.Add(new SqlParameter("@ServerName", data.ServerName));
                comm.Parameters.Add(new SqlParameter("@SiteUrl", data.SiteUrl));
                comm.Parameters.Add(new SqlParameter("@UserDisplayName", data.UserDisplayName));
                comm.Parameters.Add(new SqlParameter("@UserLogonName", data.UserLogonName));
                comm.Parameters.Add(new SqlParameter("@UserEmail", data.UserEmail));
                comm.Parameters.Add(new SqlParameter("@ServerUrl", data.ServerUrl));
                comm.Parameters.Add(new SqlParameter("@SiteId", data.SiteId));
                comm.Parameters.Add(new SqlParameter("@WebApplicationId", data.WebApplicationId));
                comm.Parameters.Add(new SqlParameter("@ParentId", data.ParentId));
                comm.Parameters.Add(new SqlParameter("@ParentList", data.ParentList));
                comm.Parameters.Add(new SqlParameter("@ParentListUrl", data.ParentListUrl));
                comm.Parameters.Add(new SqlParameter("@ParentItemTitle", data.ParentItemTitle));
                comm.Parameters.Add(new SqlParameter("@ClientBrowser", data.ClientBrowser));
                comm.Parameters.Add(new SqlParameter("@ClientIP", data.ClientIP));
                comm.Parameters.Add(new SqlParameter("@SessionID", data.SessionId));
                comm.Parameters.Add(new SqlParameter("@RuleName", data.RuleName));

                // The connection was created just above, so it is still closed here and Open runs.
                if (conn.State != System.Data.ConnectionState.Open)
                {
                    conn.Open();
                }

                // The affected-row count returned by ExecuteNonQuery is not read.
                comm.ExecuteNonQuery();

                // Dispose at the end of the using block would also close the connection.
                conn.Close();
            }
        }

        /// <summary>
        /// Returns one Clicks per bucket with the number of Type 0 rows that have a Selector, for
        /// the given range, web application, site and locale.
        /// </summary>
        public static List<Clicks> GetAllClicks(DateTime startDate, DateTime endDate, Guid webApplicationId, Guid siteId, int locale, Utilities.AnalyticsManagement.RangeGroupType rangeGroupType)
        {
            string groupBy;
            // Day buckets by day of month (1 to 31), Month by month number (1 to 12), and any
            // other value, Week included, by DATEPART WEEKDAY (1 to 7, with the first day set by
            // the server's DATEFIRST). Buckets from different months or years merge: with Day, the
            // 5th of March and the 5th of April both count toward bucket 5.
            switch(rangeGroupType)
            {
                case Utilities.AnalyticsManagement.RangeGroupType.Day:
                    groupBy = "DAY([DateTime])";
                    break;
                case Utilities.AnalyticsManagement.RangeGroupType.Month:
                    groupBy = "MONTH([DateTime])";
                    break;
                default:
                    groupBy = "DATEPART(WEEKDAY,[DateTime])";
                    break;
            }

            using (SqlConnection conn = new SqlConnection(WebAppManager.GetRenmeToDatabaseConnectionString()))
            {
                // groupBy is one of the three fixed expressions from the switch and never caller
                // text. It appears identically in SELECT, GROUP BY and ORDER BY, as SQL Server
                // requires. BETWEEN includes both endpoints. WITH (NOLOCK) reads without shared
                // locks, so rows from uncommitted inserts can be counted.
                SqlCommand comm = new SqlCommand("SELECT " + groupBy + " AS Value, COUNT(*) AS Count " +
                                                    "FROM [Activity] WITH (NOLOCK) WHERE [Type] = 0 AND [Selector] IS NOT NULL AND [DateTime] BETWEEN @startDate AND @endDate AND [WebApplicationId] = @webApplicationId AND [SiteId] = @siteId AND [Locale] = @locale " +
                                                    "GROUP BY " + groupBy + " " +
                                                    "ORDER BY " + groupBy, conn);

                // Each parameter is created anew for its command. A SqlParameter can belong to
                // only one command's collection.
                comm.Parameters.Add(new SqlParameter("@webApplicationId", webApplicationId));
                comm.Parameters.Add(new SqlParameter("@siteId", siteId));
                comm.Parameters.Add(new SqlParameter("@locale", locale));
                comm.Parameters.Add(new SqlParameter("@startDate", startDate));
                comm.Parameters.Add(new SqlParameter("@endDate", endDate));

                // Buckets with no rows are absent from the list rather than present with a Count
                // of 0, and a range with no matches gives an empty list.
                List<Clicks> clicks = new List<Clicks>();
                conn.Open();
                using (SqlDataReader reader = comm.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        Clicks click = new Clicks();
                        // Column 0 is the bucket key and column 1 is the count; both are read as
                        // int.
                        click.Day = reader.GetInt32(0);
                        click.Count = reader.GetInt32(1);
                        clicks.Add(click);
                    }
                }

                comm.Dispose();
                // The list is ordered by bucket number, following the ORDER BY.
                return clicks;
            }
        }

        /// <summary>
        /// Returns one page of links, grouped by Selector and LinkText, with their click counts.
        /// The total comes from a separate count query with the same filters, run first on the same
        /// open connection.
        /// </summary>
        public static PagedData<ClicksByItem> GetClicksByItem(DateTime startDate, DateTime endDate, Guid webApplicationId, Guid siteId, int locale, int pageSize, int pageNumber, string sortField, bool ascending)
        {
            // The default sorts by click count. The sort text goes into the ROW_NUMBER ORDER BY,
            // so it must name something valid in the grouped query, such as Selector, LinkText or
            // COUNT(*).
            sortField = GetSafeSortField(sortField, "COUNT(*)");

            using (SqlConnection conn = new SqlConnection(WebAppManager.GetRenmeToDatabaseConnectionString()))
            {
                // The total used for paging comes from this query: it counts the Selector and
                // LinkText groups that the query below pages.
                SqlCommand comm = new SqlCommand("SELECT COUNT(*) AS Count FROM (SELECT Selector, LinkText FROM [Activity] WITH (NOLOCK) WHERE [Type] = 0 AND [Selector] IS NOT NULL AND [DateTime] BETWEEN @startDate AND @endDate AND [WebApplicationId] = @webApplicationId AND [SiteId] = @siteId AND [Locale] = @locale GROUP BY Selector, LinkText) a", conn);
                comm.Parameters.Add(new SqlParameter("@webApplicationId", webApplicationId));
                comm.Parameters.Add(new SqlParameter("@siteId", siteId));
                comm.Parameters.Add(new SqlParameter("@locale", locale));
                comm.Parameters.Add(new SqlParameter("@startDate", startDate));
                comm.Parameters.Add(new SqlParameter("@endDate", endDate));

                int count = 0;
                // The connection is opened once, and both commands run on it in turn.
                conn.Open();
                using (SqlDataReader reader = comm.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // The COUNT over the derived table yields a single row, 0 when nothing
                        // matches, so the loop stores that one value.
                        count = reader.GetInt32(0);
                    }
                    // The reader must be closed before the next command runs on this connection.
                    // SqlClient allows one open reader per connection unless MARS is enabled.
                    reader.Close();
                }
                comm.Dispose();

                // When every group fits on one page, the requested page number is replaced by 1,
                // so a page request past the end still returns the data. Example: count 8,
                // pageSize 10 and pageNumber 3 give page 1.
                if (count <= pageSize)
                {
                    pageNumber = 1;
                }

                // Page bounds are 1-based and inclusive: pageSize 10 and pageNumber 3 give rows 21
                // to 30. With pageSize 0, endRow is 0 and no row is kept.
                int startRow = (pageSize * (pageNumber - 1)) + 1;
                int endRow = pageSize * pageNumber;

                // Every grouped row is sent back with its RowNum, and the page is cut in the loop
                // below rather than in SQL. The work therefore grows with the number of groups,
                // not with the page size.
                comm = new SqlCommand("SELECT Selector, LinkText, COUNT(*) AS Count, ROW_NUMBER() OVER(ORDER BY " + sortField + (ascending ? " ASC" : " DESC") + ") AS RowNum FROM [Activity] WITH (NOLOCK) WHERE [Type] = 0 AND [Selector] IS NOT NULL AND [DateTime] BETWEEN @startDate AND @endDate AND [WebApplicationId] = @webApplicationId AND [SiteId] = @siteId AND [Locale] = @locale GROUP BY Selector, LinkText", conn);

                // These are the same five filter values as the count query, so the total and the
                // pages describe the same set of groups.
                comm.Parameters.Add(new SqlParameter("@webApplicationId", webApplicationId));
                comm.Parameters.Add(new SqlParameter("@siteId", siteId));
                comm.Parameters.Add(new SqlParameter("@locale", locale));
                comm.Parameters.Add(new SqlParameter("@startDate", startDate));
                comm.Parameters.Add(new SqlParameter("@endDate", endDate));

                List<ClicksByItem> clicksByItem = new List<ClicksByItem>();
                using (SqlDataReader reader = comm.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // ROW_NUMBER yields a bigint, read with GetInt64. GetInt32 is tried only
                        // if that read throws.
                        long rowNum;
                        try
                        {
                            rowNum = reader.GetInt64(3);
                        }
                        catch
                        {
                            rowNum = reader.GetInt32(3);
                        }

                        // Rows outside startRow to endRow are read and dropped.
                        if (rowNum >= startRow && rowNum <= endRow)
                        {
                            ClicksByItem item = new ClicksByItem();
                            // Selector cannot be null here, because the WHERE clause excludes null
                            // Selectors.
                            item.Selector = reader.GetString(0);
                            item.ItemName = reader.GetString(1);
                            item.Count = reader.GetInt32(2);
                            clicksByItem.Add(item);
                        }
                    }
                }

                comm.Dispose();
                conn.Close();

                // The result carries the pageNumber that may have been reset, so callers see 1
                // when the reset happened.
                return new PagedData<ClicksByItem>(clicksByItem, count, pageSize, pageNumber);
            }
        }

        /// <summary>
        /// Returns one page of parent items (ParentId, list and item title) with their click
        /// counts, counting only rows that have a ParentId.
        /// </summary>
        public static PagedData<ClicksByContent> GetClicksByContent(DateTime startDate, DateTime endDate, Guid webApplicationId, Guid siteId, int locale, int pageSize, int pageNumber, string sortField, bool ascending)
        {
            // The default "Count" names the inner query's alias. Sorting happens in the outer
            // query, so only its columns can be sorted on: ParentId, ParentList, ParentItemTitle
            // and Count.
            sortField = GetSafeSortField(sortField, "Count");

            using (SqlConnection conn = new SqlConnection(WebAppManager.GetRenmeToDatabaseConnectionString()))
            {
                // Counts the parent item groups that the query below pages.
                SqlCommand comm = new SqlCommand("SELECT COUNT(*) AS Count FROM (SELECT [ParentId] FROM [Activity] WITH (NOLOCK) " +
                                                                "WHERE [Type] = 0 AND [Selector] IS NOT NULL AND [DateTime] BETWEEN @startDate AND @endDate AND [WebApplicationId] = @webApplicationId AND [SiteId] = @siteId AND [Locale] = @locale AND [ParentId] IS NOT NULL " +
                                                                "GROUP BY [ParentId], [ParentList], [ParentItemTitle]) a", conn);

                comm.Parameters.Add(new SqlParameter("@webApplicationId", webApplicationId));
                comm.Parameters.Add(new SqlParameter("@siteId", siteId));
                comm.Parameters.Add(new SqlParameter("@locale", locale));
                comm.Parameters.Add(new SqlParameter("@startDate", startDate));
                comm.Parameters.Add(new SqlParameter("@endDate", endDate));

                int count = 0;
                // Both commands share this open connection, one after the other.
                conn.Open();
                using (SqlDataReader reader = comm.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        count = reader.GetInt32(0);
                    }
                    reader.Close();
                }
                comm.Dispose();

                // This uses the same page reset and inclusive bounds as GetClicksByItem. For
                // example, pageSize 5 and pageNumber 2 keep rows 6 to 10.
                if (count <= pageSize)
                {
                    pageNumber = 1;
                }

                int startRow = (pageSize * (pageNumber - 1)) + 1;
                int endRow = pageSize * pageNumber;

                // Grouping happens inside the derived table a, so that the outer ROW_NUMBER can
                // order by the Count alias. COUNT([ParentId]) equals each group's row count
                // because null ParentIds are filtered out.
                comm = new SqlCommand("SELECT [ParentId], [ParentList], [ParentItemTitle], [Count], ROW_NUMBER() OVER(ORDER BY " + sortField + (ascending ? " ASC" : " DESC") + ") AS RowNum FROM (" +
                                                        "SELECT [ParentId], COUNT([ParentId]) AS Count, [ParentList], [ParentItemTitle] FROM [Activity] WITH (NOLOCK) " +
                                                        "WHERE [Type] = 0 AND [Selector] IS NOT NULL AND [DateTime] BETWEEN @startDate AND @endDate AND [WebApplicationId] = @webApplicationId AND [SiteId] = @siteId AND [Locale] = @locale AND [ParentId] IS NOT NULL " +
                                                        "GROUP BY [ParentId], [ParentList], [ParentItemTitle]) a"

                                                        , conn);

                // These are fresh parameter objects with the same values as the count query's,
                // since the earlier ones belong to the disposed command.
                comm.Parameters.Add(new SqlParameter("@webApplicationId", webApplicationId));
                comm.Parameters.Add(new SqlParameter("@siteId", siteId));
                comm.Parameters.Add(new SqlParameter("@locale", locale));
                comm.Parameters.Add(new SqlParameter("@startDate", startDate));
                comm.Parameters.Add(new SqlParameter("@endDate", endDate));

                List<ClicksByContent> clicksByContent = new List<ClicksByContent>();
                using (SqlDataReader reader = comm.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        long rowNum;
                        try
                        {
                            // RowNum is the fifth column here (index 4), after the three group
                            // columns and Count.
                            rowNum = reader.GetInt64(4);
                        }
                        catch
                        {
                            rowNum = reader.GetInt32(4);
                        }

                        if (rowNum >= startRow && rowNum <= endRow)
                        {
                            ClicksByContent content = new ClicksByContent();
                            // Null columns become 0 or an empty string instead of reaching
                            // GetInt32 or GetString, which throw on DBNull.
                            content.ParentId = !reader.IsDBNull(0) ? reader.GetInt32(0) : 0;
                            content.ParentListName = !reader.IsDBNull(1) ? reader.GetString(1) : "";
                            content.ParentItemTitle = !reader.IsDBNull(2) ? reader.GetString(2) : "";
                            // Count comes from COUNT and is never null.
                            content.Count = reader.GetInt32(3);

                            clicksByContent.Add(content);
                        }
                    }
                }

                comm.Dispose();
                conn.Close();

                // As in GetClicksByItem, the count is the number of groups across all pages, not
                // the number of rows returned.
                return new PagedData<ClicksByContent>(clicksByContent, count, pageSize, pageNumber);
            }
        }

        /// <summary>
        /// Returns one page of users with their click counts. Rows whose UserEmail is empty or null
        /// are left out.
        /// </summary>
        public static PagedData<ClicksByUser> GetClicksByUser(DateTime startDate, DateTime endDate, Guid webApplicationId, Guid siteId, int locale, int pageSize, int pageNumber, string sortField, bool ascending)
        {
            // The count query groups on display name and email joined by '|', with a null email
            // treated as empty, giving one key per pair: display name D and email E become 'D|E'.
            string groupBy = @"[UserDisplayName] + '|' + isnull([UserEmail], '')";
            // These are the columns selected and grouped in the page query. The reader takes them
            // at positions 0 and 1.
            string selectValues = @"[UserDisplayName], [UserEmail]";
            // The <> comparison is not true for NULL, so rows with a null email drop out as well
            // as empty ones.
            string whereClause = @"[UserEmail] <> ''";
            // The default orders by click count. A caller name must exist in the grouped query,
            // such as UserDisplayName, UserEmail or COUNT([Selector]).
            sortField = GetSafeSortField(sortField, "COUNT([Selector])");

            using (SqlConnection conn = new SqlConnection(WebAppManager.GetRenmeToDatabaseConnectionString()))
            {
                SqlCommand comm = new SqlCommand("SELECT COUNT(*) AS Count FROM (" +
                    "SELECT " + groupBy + " AS G FROM [Activity] WITH (NOLOCK) " +
                    "WHERE [Type] = 0 AND [Selector] IS NOT NULL AND " + whereClause + " AND [DateTime] BETWEEN @startDate AND @endDate AND [WebApplicationId] = @webApplicationId AND [SiteId] = @siteId AND [Locale] = @locale " +
                    "GROUP BY " + groupBy + ") a"

                , conn);
                comm.Parameters.Add(new SqlParameter("@webApplicationId", webApplicationId));
                comm.Parameters.Add(new SqlParameter("@siteId", siteId));
                comm.Parameters.Add(new SqlParameter("@locale", locale));
                comm.Parameters.Add(new SqlParameter("@startDate", startDate));
                comm.Parameters.Add(new SqlParameter("@endDate", endDate));

                int count = 0;
                // The count query runs first, and its reader is closed before the page query
                // starts.
                conn.Open();
                using (SqlDataReader reader = comm.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        count = reader.GetInt32(0);
                    }
                    reader.Close();
                }
                comm.Dispose();

                // This is the same page reset as the other paged methods: when all users fit on
                // one page, page 1 is returned.
                if (count <= pageSize)
                {
                    pageNumber = 1;
                }

                // Example: pageSize 20 and pageNumber 2 keep RowNum 21 to 40.
                int startRow = (pageSize * (pageNumber - 1)) + 1;
                int endRow = pageSize * pageNumber;

                // COUNT([Selector]) counts every row of a group, because null Selectors are
                // filtered out by the WHERE clause.
                comm = new SqlCommand("SELECT " + selectValues + ", COUNT([Selector]) AS Count, ROW_NUMBER() OVER(ORDER BY " + sortField + (ascending ? " ASC" : " DESC") + ") AS RowNum FROM [Activity] WITH (NOLOCK) " +
                                                         "WHERE [Type] = 0 AND [Selector] IS NOT NULL AND " + whereClause + " AND [DateTime] BETWEEN @startDate AND @endDate AND [WebApplicationId] = @webApplicationId AND [SiteId] = @siteId AND [Locale] = @locale " +
                                                         "GROUP BY " + selectValues
                                                         , conn);

                comm.Parameters.Add(new SqlParameter("@webApplicationId", webApplicationId));
                comm.Parameters.Add(new SqlParameter("@siteId", siteId));
                comm.Parameters.Add(new SqlParameter("@locale", locale));
                comm.Parameters.Add(new SqlParameter("@startDate", startDate));
                comm.Parameters.Add(new SqlParameter("@endDate", endDate));

                List<ClicksByUser> clicksByUser = new List<ClicksByUser>();
                using (SqlDataReader reader = comm.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        long rowNum;
                        try
                        {
                            // RowNum is read as bigint first and as int only if that read throws.
                            rowNum = reader.GetInt64(3);
                        }
                        catch
                        {
                            rowNum = reader.GetInt32(3);
                        }

                        if (rowNum >= startRow && rowNum <= endRow)
                        {
                            ClicksByUser user = new ClicksByUser();
                            // A null display name or email becomes an empty string.
                            user.DisplayName = !reader.IsDBNull(0) ? reader.GetString(0) : "";
                            user.LogonEmail = !reader.IsDBNull(1) ? reader.GetString(1) : "";
                            user.Count = reader.GetInt32(2);

                            clicksByUser.Add(user);
                        }

                    }
                }

                comm.Dispose();
                // The connection is not closed explicitly here; the using block closes it.
                return new PagedData<ClicksByUser>(clicksByUser, count, pageSize, pageNumber);
            }
        }

        /// <summary>
        /// Returns four counts per bucket, split by Selector value: '0' counts as Visits, '2' as
        /// Searches, '3' as SuggestedSearches and '4' as Clicks.
        /// </summary>
        public static List<ClicksByScope> GetClicksByScope(DateTime startDate, DateTime endDate, Guid webApplicationId, Guid siteId, int locale, Utilities.AnalyticsManagement.RangeGroupType rangeGroupType)
        {
            string groupBy;
            // The bucketing is the same as in GetAllClicks.
            switch (rangeGroupType)
            {
                case Utilities.AnalyticsManagement.RangeGroupType.Day:
                    groupBy = "DAY([DateTime])";
                    break;
                case Utilities.AnalyticsManagement.RangeGroupType.Month:
                    groupBy = "MONTH([DateTime])";
                    break;
                default:
                    groupBy = "DATEPART(WEEKDAY,[DateTime])";
                    break;
            }

            using (SqlConnection conn = new SqlConnection(WebAppManager.GetRenmeToDatabaseConnectionString()))
            {
                // Type 0 rows count only when Selector is '4', so they feed Clicks alone. Type 1
                // rows feed whichever column matches their Selector. A Type 1 row with any other
                // Selector is counted in no column but still creates its bucket. Example: two Type
                // 0 rows with '4' and one Type 1 row with '2' in one bucket give Searches 1 and
                // Clicks 2.
                SqlCommand comm = new SqlCommand("SELECT " + groupBy + " AS Value, " + 
                            "SUM(CASE Selector WHEN '0' THEN 1 ELSE 0 END) AS Visits, " +
                            "SUM(CASE Selector WHEN '2' THEN 1 ELSE 0 END) AS Searches, " +
                            "SUM(CASE Selector WHEN '3' THEN 1 ELSE 0 END) AS SuggestedSearches, " +
                            "SUM(CASE Selector WHEN '4' THEN 1 ELSE 0 END) AS Clicks FROM " +
                            "[Activity] WITH (NOLOCK) WHERE (([Type] = 0 AND [Selector] = '4') OR [Type] = 1) AND [DateTime] BETWEEN @startDate AND @endDate AND [WebApplicationId] = @webApplicationId AND [SiteId] = @siteId AND [Locale] = @locale " +
                            "GROUP BY " + groupBy + " " +
                            "ORDER BY " + groupBy, conn);

                comm.Parameters.Add(new SqlParameter("@webApplicationId", webApplicationId));
                comm.Parameters.Add(new SqlParameter("@siteId", siteId));
                comm.Parameters.Add(new SqlParameter("@locale", locale));
                comm.Parameters.Add(new SqlParameter("@startDate", startDate));
                comm.Parameters.Add(new SqlParameter("@endDate", endDate));

                List<ClicksByScope> clicks = new List<ClicksByScope>();
                conn.Open();
                using (SqlDataReader reader = comm.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        ClicksByScope click = new ClicksByScope();
                        // Each SUM adds int CASE results, so it returns int and GetInt32 reads it.
                        click.Day = reader.GetInt32(0);
                        click.Visits = reader.GetInt32(1);
                        click.Searches = reader.GetInt32(2);
                        click.SuggestedSearches = reader.GetInt32(3);
                        click.Clicks = reader.GetInt32(4);

                        clicks.Add(click);
                    }
                }

                comm.Dispose();
                return clicks;
            }
        }

        /// <summary>
        /// Counts rows per bucket and selector ('0', '2', '3' or '4'); each row's Selector is that
        /// value, found again through the resource strings below.
        /// </summary>
        public static List<ClicksBySelector> GetClicksBySelector(DateTime startDate, DateTime endDate, Guid webApplicationId, Guid siteId, int locale, Utilities.AnalyticsManagement.RangeGroupType rangeGroupType)
        {
            // Buckets as in GetAllClicks. Selector '1', and any value outside the four in the IN
            // list, are left out.
            string groupBy;
            switch (rangeGroupType)
            {
                case Utilities.AnalyticsManagement.RangeGroupType.Day:
                    groupBy = "DAY([DateTime])";
                    break;
                case Utilities.AnalyticsManagement.RangeGroupType.Month:
                    groupBy = "MONTH([DateTime])";
                    break;
                default:
                    groupBy = "DATEPART(WEEKDAY,[DateTime])";
                    break;
            }

            using (SqlConnection conn = new SqlConnection(WebAppManager.GetRenmeToDatabaseConnectionString()))
            {
                // GroupValue is the selector's index in the labels list below.
                SqlCommand comm = new SqlCommand("SELECT " + groupBy + " AS Value, CASE [Selector] WHEN '0' THEN 0 WHEN '2' THEN 1 WHEN '3' THEN 2 WHEN '4' THEN 3 END AS GroupValue, COUNT(*) AS Count FROM [Activity] WITH (NOLOCK) WHERE [Type] = 0 AND [Selector] IN ('0', '2', '3', '4') AND [DateTime] BETWEEN @startDate AND @endDate AND [WebApplicationId] = @webApplicationId AND [SiteId] = @siteId AND [Locale] = @locale " +
                                                  "GROUP BY " + groupBy + ", [Selector] ORDER BY " + groupBy, conn);

                // The same five filter parameters are bound by name.
                comm.Parameters.Add(new SqlParameter("@webApplicationId", webApplicationId));
                comm.Parameters.Add(new SqlParameter("@siteId", siteId));
                comm.Parameters.Add(new SqlParameter("@locale", locale));
                comm.Parameters.Add(new SqlParameter("@startDate", startDate));
                comm.Parameters.Add(new SqlParameter("@endDate", endDate));

                // StringDictionary keys are case-insensitive and unique, so the four resource
                // labels must differ ignoring case, or Add throws.
                StringDictionary selectorsByLabel = new StringDictionary();
                selectorsByLabel.Add(WebAppManager.GetResourceString(Utilities.RessourceFileName.Application, "ClicksByScope_Visit"), "0");
                selectorsByLabel.Add(WebAppManager.GetResourceString(Utilities.RessourceFileName.Application, "ClicksByScope_Search"), "2");
                selectorsByLabel.Add(WebAppManager.GetResourceString(Utilities.RessourceFileName.Application, "ClicksByScope_SuggestedSearch"), "3");
                selectorsByLabel.Add(WebAppManager.GetResourceString(Utilities.RessourceFileName.Application, "ClicksByScope_Clicks"), "4");
                
                // labels follows the GroupValue order: 0 Visit, 1 Search, 2 SuggestedSearch, 3
                // Clicks.
                List<String> labels = new List<String>
                {
                    WebAppManager.GetResourceString(Utilities.RessourceFileName.Application, "ClicksByScope_Visit"),
                    WebAppManager.GetResourceString(Utilities.RessourceFileName.Application, "ClicksByScope_Search"),
                    WebAppManager.GetResourceString(Utilities.RessourceFileName.Application, "ClicksByScope_SuggestedSearch"),
                    WebAppManager.GetResourceString(Utilities.RessourceFileName.Application, "ClicksByScope_Clicks"),
                };

                List<ClicksBySelector> clicks = new List<ClicksBySelector>();
                conn.Open();
                using (SqlDataReader reader = comm.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        ClicksBySelector click = new ClicksBySelector();
                        click.Day = reader.GetInt32(0);
                        // Count is the third column, the row count for one bucket and selector
                        // pair.
                        click.Count = reader.GetInt32(2);
                        // Example: a row with Selector '3' has GroupValue 2, labels[2] is the
                        // SuggestedSearch label, and the lookup gives "3". Selector therefore ends
                        // up as the stored value, not the label.
                        click.Selector = selectorsByLabel[labels[reader.GetInt32(1)]];

                        clicks.Add(click);
                    }
                }

                comm.Dispose();
                return clicks;
            }
        }

        /// <summary>
        /// Returns, per browser and bucket, the number of Type 0 rows that have a Selector. Results
        /// come ordered by browser, then by bucket.
        /// </summary>
        public static List<ClicksByBrowser> GetClicksByBrowser(DateTime startDate, DateTime endDate, Guid webApplicationId, Guid siteId, int locale, Utilities.AnalyticsManagement.RangeGroupType rangeGroupType)
        {
            // The bucketing is the same as in GetAllClicks.
            string groupBy;
            switch (rangeGroupType)
            {
                case Utilities.AnalyticsManagement.RangeGroupType.Day:
                    groupBy = "DAY([DateTime])";
                    break;
                case Utilities.AnalyticsManagement.RangeGroupType.Month:
                    groupBy = "MONTH([DateTime])";
                    break;
                default:
                    groupBy = "DATEPART(WEEKDAY,[DateTime])";
                    break;
            }

            using (SqlConnection conn = new SqlConnection(WebAppManager.GetRenmeToDatabaseConnectionString()))
            {
                // GroupValue is the constant 1 and is not read. ClientBrowser is read from column
                // 3.
                SqlCommand comm = new SqlCommand("SELECT " + groupBy + " AS Value, 1 AS GroupValue, COUNT(*) AS Count, [ClientBrowser] FROM [Activity] WITH (NOLOCK) WHERE [Type] = 0 AND [Selector] IS NOT NULL AND [DateTime] BETWEEN @startDate AND @endDate AND [WebApplicationId] = @webApplicationId AND [SiteId] = @siteId AND [Locale] = @locale " +
                                                  "GROUP BY " + groupBy + ", [ClientBrowser] ORDER BY [ClientBrowser], " + groupBy, conn);

                comm.Parameters.Add(new SqlParameter("@webApplicationId", webApplicationId));
                comm.Parameters.Add(new SqlParameter("@siteId", siteId));
                comm.Parameters.Add(new SqlParameter("@locale", locale));
                comm.Parameters.Add(new SqlParameter("@startDate", startDate));
                comm.Parameters.Add(new SqlParameter("@endDate", endDate));

                List<ClicksByBrowser> clicks = new List<ClicksByBrowser>();
                conn.Open();
                using (SqlDataReader reader = comm.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        ClicksByBrowser click = new ClicksByBrowser();
                        click.Day = reader.GetInt32(0);
                        click.Count = reader.GetInt32(2);
                        // This is the raw ClientBrowser text as stored by AddActivity.
                        click.Browser = reader.GetString(3);

                        clicks.Add(click);
                    }
                }

                comm.Dispose();
                return clicks;
            }
        }

        /// <summary>
        /// Only rows with Source 1, 2 or 3 (web, Windows, mobile) are counted.
        /// </summary>
        public static List<ClicksBySource> GetClicksBySource(DateTime startDate, DateTime endDate, Guid webApplicationId, Guid siteId, int locale, Utilities.AnalyticsManagement.RangeGroupType rangeGroupType)
        {
            // The bucketing is the same as in GetAllClicks.
            string groupBy;
            switch (rangeGroupType)
            {
                case Utilities.AnalyticsManagement.RangeGroupType.Day:
                    groupBy = "DAY([DateTime])";
                    break;
                case Utilities.AnalyticsManagement.RangeGroupType.Month:
                    groupBy = "MONTH([DateTime])";
                    break;
                default:
                    groupBy = "DATEPART(WEEKDAY,[DateTime])";
                    break;
            }

            using (SqlConnection conn = new SqlConnection(WebAppManager.GetRenmeToDatabaseConnectionString()))
            {
                // GroupValue is the source's index in the labels list below.
                SqlCommand comm = new SqlCommand("SELECT " + groupBy + " AS Value, CASE [Source] WHEN '1' THEN 0 WHEN '2' THEN 1 WHEN '3' THEN 2 END AS GroupValue, COUNT(*) AS Count FROM [Activity] WITH (NOLOCK) WHERE [Type] = 0 AND (Source = '1' OR Source = '2' OR Source = '3') AND [DateTime] BETWEEN @startDate AND @endDate AND [WebApplicationId] = @webApplicationId AND [SiteId] = @siteId AND [Locale] = @locale " +
                                                  "GROUP BY " + groupBy + ", [Source] ORDER BY " + groupBy, conn);

                comm.Parameters.Add(new SqlParameter("@webApplicationId", webApplicationId));
                comm.Parameters.Add(new SqlParameter("@siteId", siteId));
                comm.Parameters.Add(new SqlParameter("@locale", locale));
                comm.Parameters.Add(new SqlParameter("@startDate", startDate));
                comm.Parameters.Add(new SqlParameter("@endDate", endDate));

                // This is the same label round trip as GetClicksBySelector: index 0, 1 or 2 gives
                // a label, and the label gives "1", "2" or "3". The three labels must differ
                // ignoring case.
                StringDictionary sourcesByLabel = new StringDictionary();
                sourcesByLabel.Add(WebAppManager.GetResourceString(Utilities.RessourceFileName.Application, "ClicksBySource_Web"), "1");
                sourcesByLabel.Add(WebAppManager.GetResourceString(Utilities.RessourceFileName.Application, "ClicksBySource_Windows"), "2");
                sourcesByLabel.Add(WebAppManager.GetResourceString(Utilities.RessourceFileName.Application, "ClicksBySource_Mobile"), "3");

                List<String> labels = new List<String>
                {
                    WebAppManager.GetResourceString(Utilities.RessourceFileName.Application, "ClicksBySource_Web"),
                    WebAppManager.GetResourceString(Utilities.RessourceFileName.Application, "ClicksBySource_Windows"),
                    WebAppManager.GetResourceString(Utilities.RessourceFileName.Application, "ClicksBySource_Mobile"),
                };

                List<ClicksBySource> clicks = new List<ClicksBySource>();
                conn.Open();
                using (SqlDataReader reader = comm.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        ClicksBySource click = new ClicksBySource();
                        click.Day = reader.GetInt32(0);
                        click.Count = reader.GetInt32(2);
                        // Example: a row with Source 2 has GroupValue 1, labels[1] is the Windows
                        // label, so click.Source is "2".
                        click.Source = sourcesByLabel[labels[reader.GetInt32(1)]];

                        clicks.Add(click);
                    }
                }

                comm.Dispose();
                return clicks;
            }
        }

        /// <summary>
        /// Returns sortField only when it is a single word, optionally in brackets, optionally
        /// followed by one parenthesised word or *. Otherwise it returns defaultField, and null or
        /// empty input also gives the default.
        /// </summary>
        private static string GetSafeSortField(string sortField, string defaultField)
        {
            // Examples: "Count", "[UserEmail]" and "COUNT(*)" pass, while "Count DESC", "a,b" and
            // "x;y" fall back to the default. \w admits letters, digits and underscore, so a
            // passing name may still not be a column, and SQL Server then rejects the query.
            if (string.IsNullOrEmpty(sortField) || !Regex.IsMatch(sortField, @"^\[?\w+\]?(\((\*|\[?\w+\]?)\))?$"))
            {
                return defaultField;
            }

            return sortField;
        }

        /// <summary>
        /// This is the base of the report row types. The KnownType list lets DataContractSerializer
        /// handle each derived type where an Activity is declared.
        /// </summary>
        [DataContract]
        [KnownType(typeof(Activity))]
        [KnownType(typeof(Clicks))]
        [KnownType(typeof(ClicksByItem))]
        [KnownType(typeof(ClicksByContent))]
        [KnownType(typeof(ClicksByUser))]
        [KnownType(typeof(ClicksByScope))]
        [KnownType(typeof(ClicksBySelector))]
        [KnownType(typeof(ClicksByBrowser))]
        [KnownType(typeof(ClicksBySource))]
        public class Activity
        {
            /// <summary>
            /// Bucket key: day of month, month number or weekday number, depending on
            /// RangeGroupType. The paged reports do not set it, so it stays 0 there.
            /// </summary>
            [DataMember]
            public int Day { get; set; }
        }

        [DataContract]
        public class Clicks : Activity
        {
            [DataMember]
            public int Count { get; set; }
        }

        [DataContract]
        public class ClicksByItem : Activity
        {
            [DataMember]
            public int Count { get; set; }

            /// <summary>
            /// Stored Selector value of the clicked link.
            /// </summary>
            [DataMember]
            public string Selector { get; set; }

            /// <summary>
            /// Taken from the LinkText column.
            /// </summary>
            [DataMember]
            public string ItemName { get; set; }
        }

        [DataContract]
        public class ClicksByContent : Activity
        {
            /// <summary>
            /// 0 when the column is null.
            /// </summary>
            [DataMember]
            public int ParentId { get; set; }

            [DataMember]
            public int Count { get; set; }

            /// <summary>
            /// Taken from the ParentList column; empty when null.
            /// </summary>
            [DataMember]
            public string ParentListName { get; set; }

            [DataMember]
            public string ParentItemTitle { get; set; }
        }

        [DataContract]
        public class ClicksByUser : Activity
        {
            [DataMember]
            public int Count { get; set; }

            [DataMember]
            public string DisplayName { get; set; }

            /// <summary>
            /// Taken from the UserEmail column, not from UserLogonName.
            /// </summary>
            [DataMember]
            public string LogonEmail { get; set; }
        }

        [DataContract]
        public class ClicksByScope : Activity
        {
            /// <summary>
            /// Rows with Selector '0'.
            /// </summary>
            [DataMember]
            public int Visits { get; set; }

            /// <summary>
            /// Rows with Selector '2'.
            /// </summary>
            [DataMember]
            public int Searches { get; set; }

            /// <summary>
            /// Rows with Selector '3'.
            /// </summary>
            [DataMember]
            public int SuggestedSearches { get; set; }

            /// <summary>
            /// Rows with Selector '4'.
            /// </summary>
            [DataMember]
            public int Clicks { get; set; }
        }

        [DataContract]
        public class ClicksBySelector : Activity
        {
            [DataMember]
            public int Count { get; set; }

            /// <summary>
            /// One of "0", "2", "3" or "4", found through the label lookup.
            /// </summary>
            [DataMember]
            public string Selector { get; set; }
        }

        [DataContract]
        public class ClicksByBrowser : Activity
        {
            [DataMember]
            public int Count { get; set; }

            [DataMember]
            public string Browser { get; set; }
        }

        [DataContract]
        public class ClicksBySource : Activity
        {
            [DataMember]
            public int Count { get; set; }

            /// <summary>
            /// "1", "2" or "3", the numbers of ActivitySource Web, Windows and Mobile.
            /// </summary>
            [DataMember]
            public string Source { get; set; }
        }

        /// <summary>
        /// Wraps one page of rows with the figures a client needs to page. TotalPages is derived in
        /// the constructor, and the others are stored as given.
        /// </summary>
        [DataContract]
        public class PagedData<T>
        {
            /// <summary>
            /// Holds the list passed in, not a copy.
            /// </summary>
            [DataMember]
            public IEnumerable<T> Data { get; set; }

            /// <summary>
            /// Number of groups across all pages, as given by the count query.
            /// </summary>
            [DataMember]
            public int TotalResults { get; set; }

            [DataMember]
            public int TotalPages { get; set; }

            /// <summary>
            /// The page actually returned, which may be 1 after the reset in the query methods.
            /// </summary>
            [DataMember]
            public int PageNumber { get; set; }

            [DataMember]
            public int PageSize { get; set; }

            public PagedData(List<T> result, int totalResults, int pageSize, int pageNumber)
            {
                this.Data = result;
                this.TotalResults = totalResults;
                this.PageSize = pageSize;
                this.PageNumber = pageNumber;

                // With pageSize 0 the division below would throw DivideByZeroException, so
                // TotalPages is left at 0.
                if (pageSize == 0)
                {
                    return;
                }

                // Ceiling division: 25 results with pageSize 10 give 2 with remainder 5, so
                // TotalPages becomes 3, while 20 results give exactly 2.
                this.TotalPages = totalResults / pageSize;
                int remainder = totalResults % pageSize;
                if (remainder > 0)
                {
                    this.TotalPages += 1;
                }
            }
        }
    }
}
