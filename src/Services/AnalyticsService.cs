/*
 * Exposes analytics operations as a WCF service: recording one click activity, building the
 * Central Administration address of the analytics timer job, and reporting click counts from
 * AnalyticsManagement. The dated reports convert their input dates to UTC, fetch rows for one
 * period type, group them by scope, selector, browser label or source, and pad each group's
 * missing periods with zero-count rows through AddEmptyEntries. The item, user and content reports
 * instead sort, page and attach each row's share of all clicks. Each operation runs in its own
 * SPMonitoredScope and keeps no instance state, so calls need no order. Failures are logged and
 * rethrown, except in AddActivity, which only logs them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.Web;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Client.Services;
using Microsoft.SharePoint.Utilities;
using ZentaRel.RenmeTo.Data;
using ZentaRel.RenmeTo.Data.ActivityData;
using ZentaRel.RenmeTo.TimerJobs;
using ZentaRel.RenmeTo.Utilities;
using RibbonItem = ZentaRel.RenmeTo.Data.RibbonItem;

namespace ZentaRel.RenmeTo.Services
{
    /// <summary>
    /// This class provides application analytics related service operations.
    /// </summary>
    [System.ServiceModel.ServiceBehavior(IncludeExceptionDetailInFaults = false)]
    [BasicHttpBindingServiceMetadataExchangeEndpointAttribute]
    [AspNetCompatibilityRequirementsAttribute(RequirementsMode = AspNetCompatibilityRequirementsMode.Required)]
    [RenmeToServiceBehavior]
    public class AnalyticsService : IAnalyticsService
    {
        /// <summary>
        /// Adds an activity entry.
        /// </summary>
        /// <param name="data">The add activity input data.</param>
        public void AddActivity(AddActivityInputData data)
        {
            // The monitored scope records the timing of this call under the given name in
            // SharePoint's diagnostics and is closed by the using block on every exit path,
            // including the early returns below.
            using (new SPMonitoredScope("RenmeTo Analytics Service - AddActivity()"))
            {
                // Every failure inside this block, including a null Url or Scope on the input,
                // ends in the log entry in the catch and never reaches the caller.
                try
                {
                    // The license is read from a cache, not reloaded on each call, so frequent
                    // click reports do not repeat the full license lookup.
                    var license = LicenseManagement.GetCachedLicense();

                    // When the license does not cover analytics, the activity is dropped without
                    // any log entry, and the caller cannot tell this apart from a recorded click.
                    if (!LicenseManagement.IsAnalyticsSuported(license))
                    {
                        return;
                    }

                    // The second gate is the analytics on/off setting; both the license check and
                    // this one must pass before anything is written.
                    if (!AnalyticsManagement.IsEnabled())
                    {
                        return;
                    }

                    // Only the part before the first question mark is kept, so visits to one page
                    // with different query strings are stored under a single URL. A URL without a
                    // question mark is passed through unchanged.
                    if (data.Url.Contains("?"))
                    {
                        data.Url = data.Url.Substring(0, data.Url.IndexOf("?"));
                    }

                    // Whitespace is trimmed first, then semicolons from the end, then from the
                    // start. For example, " ;a;b; " becomes ";a;b;", then ";a;b", then "a;b".
                    // Spaces that sit next to a semicolon stay: "; a;" ends as " a".
                    data.Scope = data.Scope.Trim().TrimEnd(';').TrimStart(';');

                    // The current request's SharePoint context is handed to InsertActivity
                    // together with every field of the input, after the URL and scope have been
                    // normalized above.
                    var context = Microsoft.SharePoint.SPContext.Current;
                    AnalyticsManagement.InsertActivity(context, data.UserAgent, data.Url, data.UniqueId, data.Locale, data.Scope, data.Selector, data.RibbonProviderWebApplicationId, data.RibbonProviderSiteId, data.RibbonProviderWebId, data.RibbonProviderListId, data.RibbonProviderItemId, data.Source);
                }
                catch (Exception e)
                {
                    // The exception is logged and swallowed, so the client sees a completed call
                    // even when nothing was stored.
                    LoggingService.LogError(LoggingCategories.Analytics, "Unable to log analytics activity.", e);
                }
            }
        }

        /// <summary>
        /// Gets the URL for the job scheduler.
        /// </summary>
        /// <returns>The URL to the job scheduler where the analytics timer job will run.</returns>
        public string GetJobSchedulerUrl()
        {
            using (new SPMonitoredScope("RenmeTo Analytics Service - GetJobSchedulerUrl()"))
            {
                // Declared outside the delegate so the elevated code can assign it and the method
                // can return it once RunWithElevatedPrivileges comes back. It stays null if the
                // delegate never reaches the assignment.
                string redirectUrl = null;

                var codeToRun = new Microsoft.SharePoint.SPSecurity.CodeToRunElevated(
                    () =>
                        {
                            // The current request context is saved and cleared for the farm work
                            // below. The finally block puts it back even when an exception
                            // escapes, so the rest of the request still sees its original context.
                            var restoreCurrent = HttpContext.Current;

                            try
                            {
                                HttpContext.Current = null;

                                // Get timer service
                                var service = Microsoft.SharePoint.Administration.SPFarm.Local.TimerService;
                                // Without a local timer service there is nowhere to find or
                                // register the job, so an SPException is raised, logged by the
                                // catch and rethrown to the caller.
                                if (null == service)
                                {
                                    throw new Microsoft.SharePoint.SPException("The Farms timer service cannot be found.");
                                }

                                // The job is looked up by its fixed name. When it is missing, a
                                // new AnalyticsTimerJob is created on the timer service and
                                // submitted with true; an existing job is submitted again with
                                // false. Either way, job holds a definition whose Id can go into
                                // the link.
                                var job = service.JobDefinitions.GetValue<AnalyticsTimerJob>("job-renmeto-analytics");
                                if (null == job)
                                {
                                    job = new AnalyticsTimerJob(service);
                                    job.SubmitJob(true);
                                }
                                else
                                {
                                    job.SubmitJob(false);
                                }

                                // Builds a path relative to Central Administration that points at
                                // the job edit page. Both the job Id and the return page are
                                // URL-encoded, so the slash in the Source value travels as "%2f"
                                // and cannot be confused with the path.
                                redirectUrl = $"/_admin/jobedit.aspx?JobId={HttpUtility.UrlEncode(job.Id.ToString())}&Source={HttpUtility.UrlEncode("/generalapplicationsettings.aspx")}";

                                // add the absolute url
                                var webApplication = SPAdministrationWebApplication.Local;
                                // The Default zone address of the Central Administration web
                                // application supplies the scheme, host and port that the relative
                                // path lacks.
                                string url = webApplication.GetResponseUri(Microsoft.SharePoint.Administration.SPUrlZone.Default).ToString();

                                // The trailing slash is trimmed because the relative path already
                                // begins with one. Without the trim, a base address ending in "/"
                                // would produce a doubled slash before "_admin".
                                redirectUrl = url.TrimEnd('/') + (redirectUrl);
                            }
                            catch (Exception e)
                            {
                                LoggingService.LogError(LoggingCategories.AnalyticsJob, "Unable to retrieve analytics timer job URL.", e);
                                // Rethrowing lets the exception pass through
                                // RunWithElevatedPrivileges and out of this method, so the caller
                                // gets a fault and not a null link.
                                throw;
                            }
                            finally
                            {
                                HttpContext.Current = restoreCurrent;
                            }
                        });

                // The delegate runs synchronously with elevated rights, so redirectUrl has been
                // assigned by the time the next line reads it.
                Microsoft.SharePoint.SPSecurity.RunWithElevatedPrivileges(codeToRun);

                return redirectUrl;
            }
        }

        /// <summary>
        /// Gets the clicks.
        /// </summary>
        /// <param name="startDate">The start date.</param>
        /// <param name="endDate">The end date.</param>
        /// <param name="webApplicationId">The web application id.</param>
        /// <param name="siteId">The site id.</param>
        /// <param name="locale">The locale.</param>
        /// <param name="rangeGroupType">Type of the range group.</param>
        /// <returns>The click data.</returns>
        public List<Clicks> GetAllClicks(DateTime startDate, DateTime endDate, Guid webApplicationId, Guid siteId, int locale, AnalyticsManagement.RangeGroupType rangeGroupType)
        {
            using (new SPMonitoredScope("RenmeTo Analytics Service - GetAllClicks()"))
            {
                try
                {
                    // Dates are based on the user's time zone and need to be converted to universal dates
                    startDate = startDate.ToUniversalTime();
                    // ToUniversalTime leaves a Utc value unchanged and treats a Local or
                    // Unspecified value as server local time. That means the offset applied
                    // depends on the Kind with which the value arrives.
                    endDate = endDate.ToUniversalTime();

                    // Returns one row per period of the chosen range group type. Periods without
                    // clicks may be absent, which is why the list is padded next.
                    var clicks = AnalyticsManagement.GetClicks(startDate, endDate, webApplicationId, siteId, locale, rangeGroupType);

                    // Padding adds zero-count rows at the end of the list rather than in date
                    // order, so the list must be sorted afterwards.
                    AddEmptyEntries(clicks, startDate, endDate, rangeGroupType);

                    // OrderBy is stable, so rows with equal dates keep the order they had after
                    // padding.
                    return clicks.OrderBy(c => c.Date).ToList();
                }
                catch (Exception e)
                {
                    // Unlike AddActivity, report failures are logged and then rethrown. With
                    // IncludeExceptionDetailInFaults off, the client's fault carries no exception
                    // detail.
                    LoggingService.LogError(LoggingCategories.Analytics, "Unable to retrieve all clicks data.", e);
                    throw;
                }
            }
        }

        /// <summary>
        /// Gets the clicks by scope.
        /// </summary>
        /// <param name="startDate">The start date.</param>
        /// <param name="endDate">The end date.</param>
        /// <param name="webApplicationId">The web application id.</param>
        /// <param name="siteId">The site id.</param>
        /// <param name="locale">The locale.</param>
        /// <param name="rangeGroupType">Type of the range group.</param>
        /// <returns>The click data.</returns>
        public List<ClicksByScope> GetClicksByScope(DateTime startDate, DateTime endDate, Guid webApplicationId, Guid siteId, int locale, AnalyticsManagement.RangeGroupType rangeGroupType)
        {
            using (new SPMonitoredScope("RenmeTo Analytics Service - GetClicksByScope()"))
            {
                try
                {
                    // Dates are based on the user's time zone and need to be converted to universal dates
                    startDate = startDate.ToUniversalTime();
                    endDate = endDate.ToUniversalTime();

                    // The locale's standard scopes serve as a lookup table from stored scope keys
                    // to display labels for the grouping below.
                    var standardScopes = RibbonItem.GetStandardScopes(locale);

                    var clicks = AnalyticsManagement.GetClicksByScope(startDate, endDate, webApplicationId, siteId, locale, rangeGroupType);

                    var rows = new Dictionary<string, List<ClicksByScope>>();
                    foreach (var click in clicks)
                    {
                        var key = click.ScopeKey;
                        // This is a linear search per click that matches the raw stored key, so
                        // the cost grows with clicks times standard scopes.
                        var standardScope =
                            standardScopes.FirstOrDefault(s => s.Key == click.ScopeKey);
                        // The label replaces the key only when it is non-empty. The click object
                        // itself is changed, so the returned row carries the label rather than the
                        // raw key.
                        if (standardScope != null && !string.IsNullOrEmpty(standardScope.Label))
                        {
                            key = standardScope.Label;
                            click.ScopeKey = key;
                        }
                        // This runs on the key after any label substitution. Both
                        // regular-expression keys map to one localized label, so their clicks land
                        // in the same group.
                        if (key == "RegularExpression" || key == "RegularExpressionInlineHelp")
                        {
                            key = Utilities.GeneralUtilities.GetResourceString("ScopeLabel_RegularExpression", (uint)locale);
                            click.ScopeKey = key;
                        }
                        // Rows are grouped by their final key. Keys that end with the same label
                        // are merged into one group.
                        if (rows.ContainsKey(key))
                        {
                            rows[key].Add(click);
                        }
                        else
                        {
                            rows.Add(key, new List<ClicksByScope> { click });
                        }
                    }

                    var finalClickData = new List<ClicksByScope>();

                    // Each group is padded on its own, so every scope gets a full series of
                    // periods. The order of groups follows dictionary enumeration and is not
                    // sorted.
                    foreach (var rowKey in rows.Keys)
                    {
                        var rowClicks = rows[rowKey];
                        // The padded rows carry only Date and ClickCount, so their ScopeKey is
                        // empty until the loop below fills it.
                        AddEmptyEntries(rowClicks, startDate, endDate, rangeGroupType);

                        foreach (var click in rowClicks)
                        {
                            // Only rows with no key take the group key. Real rows already hold the
                            // same key from the grouping step.
                            if (string.IsNullOrEmpty(click.ScopeKey))
                            {
                                click.ScopeKey = rowKey;
                            }
                        }

                        // Within each group, rows are sorted by date before they are appended, so
                        // the result is a run of dated rows for one scope, followed by the next
                        // scope.
                        finalClickData.AddRange(rowClicks.OrderBy(c => c.Date).ToList());
                    }

                    return finalClickData;
                }
                catch (Exception e)
                {
                    LoggingService.LogError(LoggingCategories.Analytics, "Unable to retrieve clicks by scope data.", e);
                    throw;
                }
            }
        }

        /// <summary>
        /// Gets the clicks by selector.
        /// </summary>
        /// <param name="startDate">The start date.</param>
        /// <param name="endDate">The end date.</param>
        /// <param name="webApplicationId">The web application id.</param>
        /// <param name="siteId">The site id.</param>
        /// <param name="locale">The locale.</param>
        /// <param name="rangeGroupType">Type of the range group.</param>
        /// <returns>The click data.</returns>
        public List<ClicksBySelector> GetClicksBySelector(DateTime startDate, DateTime endDate, Guid webApplicationId, Guid siteId, int locale, AnalyticsManagement.RangeGroupType rangeGroupType)
        {
            using (new SPMonitoredScope("RenmeTo Analytics Service - GetClicksBySelector()"))
            {
                try
                {
                    // Dates are based on the user's time zone and need to be converted to universal dates
                    startDate = startDate.ToUniversalTime();
                    endDate = endDate.ToUniversalTime();

                    // Mirrors the scope report but works on selector keys and the locale's
                    // standard selectors. The regular-expression case reuses the same scope label
                    // resource, so both reports show the same text for it.
                    var standardSelectors = RibbonItem.GetStandardSelectors(locale);

                    var clicks = AnalyticsManagement.GetClicksBySelector(startDate, endDate, webApplicationId, siteId, locale, rangeGroupType);

                    var rows = new Dictionary<string, List<ClicksBySelector>>();
                    foreach (var click in clicks)
                    {
                        var key = click.SelectorKey;
                        // Matching is on the raw stored selector key, before any label
                        // substitution, exactly as in the scope report.
                        var standardSelector =
                            standardSelectors.FirstOrDefault(s => s.Key == click.SelectorKey);
                        if (standardSelector != null && !string.IsNullOrEmpty(standardSelector.Label))
                        {
                            key = standardSelector.Label;
                            click.SelectorKey = key;
                        }
                        if (key == "RegularExpression" || key == "RegularExpressionInlineHelp")
                        {
                            key = Utilities.GeneralUtilities.GetResourceString("ScopeLabel_RegularExpression", (uint)locale);
                            click.SelectorKey = key;
                        }
                        if (rows.ContainsKey(key))
                        {
                            rows[key].Add(click);
                        }
                        else
                        {
                            rows.Add(key, new List<ClicksBySelector> { click });
                        }
                    }

                    var finalClickData = new List<ClicksBySelector>();

                    foreach (var rowKey in rows.Keys)
                    {
                        var rowClicks = rows[rowKey];
                        // Padding happens per selector group, and the zero-count rows get the
                        // group key in the loop that follows.
                        AddEmptyEntries(rowClicks, startDate, endDate, rangeGroupType);

                        foreach (var click in rowClicks)
                        {
                            if (string.IsNullOrEmpty(click.SelectorKey))
                            {
                                click.SelectorKey = rowKey;
                            }
                        }

                        // Each selector's series is date-sorted, and the groups follow dictionary
                        // enumeration order.
                        finalClickData.AddRange(rowClicks.OrderBy(c => c.Date).ToList());
                    }

                    return finalClickData;
                }
                catch (Exception e)
                {
                    LoggingService.LogError(LoggingCategories.Analytics, "Unable to retrieve clicks by selector data.", e);
                    throw;
                }
            }
        }

        /// <summary>
        /// Gets the clicks by browser.
        /// </summary>
        /// <param name="startDate">The start date.</param>
        /// <param name="endDate">The end date.</param>
        /// <param name="webApplicationId">The web application id.</param>
        /// <param name="siteId">The site id.</param>
        /// <param name="locale">The locale.</param>
        /// <param name="rangeGroupType">Type of the range group.</param>
        /// <returns>The click data.</returns>
        public List<ClicksByBrowser> GetClicksByBrowser(DateTime startDate, DateTime endDate, Guid webApplicationId, Guid siteId, int locale, AnalyticsManagement.RangeGroupType rangeGroupType)
        {
            using (new SPMonitoredScope("RenmeTo Analytics Service - GetClicksByBrowser()"))
            {
                try
                {
                    // Dates are based on the user's time zone and need to be converted to universal dates
                    startDate = startDate.ToUniversalTime();
                    endDate = endDate.ToUniversalTime();

                    var clicks = AnalyticsManagement.GetClicksByBrowser(startDate, endDate, webApplicationId, siteId, locale, rangeGroupType);

                    var rows = new Dictionary<string, List<ClicksByBrowser>>();
                    // Browser rows are grouped by their Label exactly as stored, with no
                    // translation through a lookup table.
                    foreach (var click in clicks)
                    {
                        if (rows.ContainsKey(click.Label))
                        {
                            rows[click.Label].Add(click);
                        }
                        else
                        {
                            rows.Add(click.Label, new List<ClicksByBrowser> { click });
                        }
                    }

                    var finalClickData = new List<ClicksByBrowser>();

                    foreach (var rowKey in rows.Keys)
                    {
                        var rowClicks = rows[rowKey];
                        // The first row is taken before padding, because padding appends rows with
                        // empty Browser, Version and Label. Every group holds at least the one
                        // click it was created with, so index 0 exists.
                        var rowClicksFirst = rowClicks[0];
                        AddEmptyEntries(rowClicks, startDate, endDate, rangeGroupType);

                        foreach (var rowClick in rowClicks)
                        {
                            // Each row in the group, real or padded, takes the first row's
                            // Browser, Version and Label. Real rows that share a label but differ
                            // in Browser or Version end up with the first row's values.
                            if (rowClick.Browser != rowClicksFirst.Browser)
                            {
                                rowClick.Browser = rowClicksFirst.Browser;
                            }
                            if (rowClick.Version != rowClicksFirst.Version)
                            {
                                rowClick.Version = rowClicksFirst.Version;
                            }
                            if (rowClick.Label != rowClicksFirst.Label)
                            {
                                rowClick.Label = rowClicksFirst.Label;
                            }
                        }

                        // Each browser's series is sorted by date after its fields have been
                        // aligned.
                        finalClickData.AddRange(rowClicks.OrderBy(c => c.Date).ToList());
                    }

                    return finalClickData;
                }
                catch (Exception e)
                {
                    LoggingService.LogError(LoggingCategories.Analytics, "Unable to retrieve clicks by browser data.", e);
                    throw;
                }
            }
        }

        /// <summary>
        /// Gets the clicks by source.
        /// </summary>
        /// <param name="startDate">The start date.</param>
        /// <param name="endDate">The end date.</param>
        /// <param name="webApplicationId">The web application id.</param>
        /// <param name="siteId">The site id.</param>
        /// <param name="locale">The locale.</param>
        /// <param name="rangeGroupType">Type of the range group.</param>
        /// <returns>The click data.</returns>
        public List<ClicksBySource> GetClicksBySource(DateTime startDate, DateTime endDate, Guid webApplicationId, Guid siteId, int locale, AnalyticsManagement.RangeGroupType rangeGroupType)
        {
            using (new SPMonitoredScope("RenmeTo Analytics Service - GetClicksBySource()"))
            {
                try
                {
                    // Dates are based on the user's time zone and need to be converted to universal dates
                    startDate = startDate.ToUniversalTime();
                    endDate = endDate.ToUniversalTime();

                    var clicks = AnalyticsManagement.GetClicksBySource(startDate, endDate, webApplicationId, siteId, locale, rangeGroupType);

                    var rows = new Dictionary<string, List<ClicksBySource>>();
                    // Source rows are grouped by their Source value exactly as stored.
                    foreach (var click in clicks)
                    {
                        if (rows.ContainsKey(click.Source))
                        {
                            rows[click.Source].Add(click);
                        }
                        else
                        {
                            rows.Add(click.Source, new List<ClicksBySource> { click });
                        }
                    }

                    var finalClickData = new List<ClicksBySource>();

                    foreach (var rowKey in rows.Keys)
                    {
                        var rowClicks = rows[rowKey];
                        // The first row is captured before padding for the same reason as in the
                        // browser report: padded rows lack a Source.
                        var rowClicksFirst = rowClicks[0];
                        AddEmptyEntries(rowClicks, startDate, endDate, rangeGroupType);

                        foreach (var rowClick in rowClicks)
                        {
                            // Copying the first row's Source lets padded rows carry their group's
                            // source, so the client can attribute them.
                            if (rowClick.Source != rowClicksFirst.Source)
                            {
                                rowClick.Source = rowClicksFirst.Source;
                            }
                        }

                        finalClickData.AddRange(rowClicks.OrderBy(c => c.Date).ToList());
                    }

                    return finalClickData;
                }
                catch (Exception e)
                {
                    LoggingService.LogError(LoggingCategories.Analytics, "Unable to retrieve clicks by source data.", e);
                    throw;
                }
            }
        }

        /// <summary>
        /// Gets the clicks by ribbon item.
        /// </summary>
        /// <param name="startDate">The start date.</param>
        /// <param name="endDate">The end date.</param>
        /// <param name="webApplicationId">The web application id.</param>
        /// <param name="siteId">The site id.</param>
        /// <param name="locale">The locale.</param>
        /// <param name="pageSize">Size of the page.</param>
        /// <param name="pageNumber">The page number.</param>
        /// <param name="sortField">The sort field.</param>
        /// <param name="ascending">if set to <c>true</c> [ascending].</param>
        /// <returns>The click data.</returns>
        public PagedData<ClicksByItem> GetClicksByItem(DateTime startDate, DateTime endDate, Guid webApplicationId, Guid siteId, int locale, int pageSize, int pageNumber, string sortField, bool ascending)
        {
            using (new SPMonitoredScope("RenmeTo Analytics Service - GetClicksByItem()"))
            {
                try
                {
                    // Dates are based on the user's time zone and need to be converted to universal dates
                    startDate = startDate.ToUniversalTime();
                    endDate = endDate.ToUniversalTime();

                    // The item report has no range group type and no padding; it returns one row
                    // per item to be sorted and paged here.
                    var clicks = AnalyticsManagement.GetClicksByItem(startDate, endDate, webApplicationId, siteId, locale);

                    // An empty sort field defaults to click count. Other values are lower-cased,
                    // so "Title" and "title" sort alike, and any unknown field also falls back to
                    // click count.
                    if (string.IsNullOrEmpty(sortField))
                    {
                        sortField = "clicks";
                    }
                    else
                    {
                        sortField = sortField.ToLower();
                    }

                    if (ascending)
                    {
                        if (sortField == "title")
                        {
                            // Title, group and locale sorts read through each row's RibbonItem.
                            // ToList turns the sorted sequence back into a list, because
                            // RemoveRange needs one.
                            clicks = clicks.OrderBy(c => c.RibbonItem.RibbonItemTitle).ToList();
                        }
                        else if (sortField == "group")
                        {
                            clicks = clicks.OrderBy(c => c.RibbonItem.RibbonItemGroup).ToList();
                        }
                        else if (sortField == "locale")
                        {
                            clicks = clicks.OrderBy(c => c.RibbonItem.RibbonItemLocale).ToList();
                        }
                        else
                        {
                            clicks = clicks.OrderBy(c => c.ClickCount).ToList();
                        }
                    }
                    else
                    {
                        if (sortField == "title")
                        {
                            clicks = clicks.OrderByDescending(c => c.RibbonItem.RibbonItemTitle).ToList();
                        }
                        else if (sortField == "group")
                        {
                            clicks = clicks.OrderByDescending(c => c.RibbonItem.RibbonItemGroup).ToList();
                        }
                        else if (sortField == "locale")
                        {
                            clicks = clicks.OrderByDescending(c => c.RibbonItem.RibbonItemLocale).ToList();
                        }
                        else
                        {
                            clicks = clicks.OrderByDescending(c => c.ClickCount).ToList();
                        }
                    }

                    // Both totals are taken over the full sorted list before paging, so the client
                    // gets counts across all pages and percentages relative to the whole result.
                    var totalItems = clicks.Count;
                    // Pages are numbered from 1. For a page size of 10, page 3 starts at index 20,
                    // and page 1 starts at 0. Page 0 gives -10, which the check below treats like
                    // the first page.
                    var startIndex = pageSize * (pageNumber - 1);
                    var totalClicks = clicks.Sum(c => c.ClickCount);

                    // A page size of zero or less turns paging off and returns every row.
                    if (pageSize > 0)
                    {
                        if (startIndex > 0)
                        {
                            // Math.Min keeps RemoveRange inside the list. A start index past the
                            // end empties the list, and the page comes back empty while the totals
                            // still describe the full result.
                            clicks.RemoveRange(0, Math.Min(startIndex, clicks.Count));
                        }
                        // Take returns fewer rows than the page size on the last page.
                        clicks = clicks.Take(pageSize).ToList();
                    }

                    // Each percentage is the row's share of all clicks, rounded to two decimals.
                    // For example, 25 of 200 gives 12.5, and 1 of 3 gives 33.33.
                    var finalClickData = clicks.Select(click => new PagedDataItem<ClicksByItem>()
                    {
                        ClickData = click,
                        Percentage = Math.Round((((double)click.ClickCount) / totalClicks) * 100, 2)
                    });

                    var finalData = new PagedData<ClicksByItem>()
                    {
                        TotalClicks = totalClicks,
                        TotalItems = totalItems,
                        Items = finalClickData
                    };

                    return finalData;
                }
                catch (Exception e)
                {
                    LoggingService.LogError(LoggingCategories.Analytics, "Unable to retrieve clicks by item data.", e);
                    throw;
                }
            }
        }

        /// <summary>
        /// Gets the clicks by user.
        /// </summary>
        /// <param name="startDate">The start date.</param>
        /// <param name="endDate">The end date.</param>
        /// <param name="webApplicationId">The web application id.</param>
        /// <param name="siteId">The site id.</param>
        /// <param name="locale">The locale.</param>
        /// <param name="pageSize">Size of the page.</param>
        /// <param name="pageNumber">The page number.</param>
        /// <param name="sortField">The sort field.</param>
        /// <param name="ascending">if set to <c>true</c> [ascending].</param>
        /// <returns>The click data.</returns>
        public PagedData<ClicksByUser> GetClicksByUser(DateTime startDate, DateTime endDate, Guid webApplicationId, Guid siteId, int locale, int pageSize, int pageNumber, string sortField, bool ascending)
        {
            using (new SPMonitoredScope("RenmeTo Analytics Service - GetClicksByUser()"))
            {
                try
                {
                    // Dates are based on the user's time zone and need to be converted to universal dates
                    startDate = startDate.ToUniversalTime();
                    endDate = endDate.ToUniversalTime();

                    // Unlike the item and content reports, this call passes one more argument,
                    // null, to AnalyticsManagement.
                    var clicks = AnalyticsManagement.GetClicksByUser(startDate, endDate, webApplicationId, siteId, locale, null);

                    if (string.IsNullOrEmpty(sortField))
                    {
                        sortField = "clicks";
                    }
                    else
                    {
                        sortField = sortField.ToLower();
                    }

                    if (ascending)
                    {
                        // The "user" sort orders by the decoded login rather than the stored form,
                        // so the order matches what the client displays.
                        if (sortField == "user")
                        {
                            clicks = clicks.OrderBy(c => c.DecodedUserLogin).ToList();
                        }
                        else
                        {
                            clicks = clicks.OrderBy(c => c.ClickCount).ToList();
                        }
                    }
                    else
                    {
                        if (sortField == "user")
                        {
                            clicks = clicks.OrderByDescending(c => c.DecodedUserLogin).ToList();
                        }
                        else
                        {
                            clicks = clicks.OrderByDescending(c => c.ClickCount).ToList();
                        }
                    }

                    // Totals are taken before paging, following the same rules as the item report.
                    var totalItems = clicks.Count;
                    var startIndex = pageSize * (pageNumber - 1);
                    var totalClicks = clicks.Sum(c => c.ClickCount);

                    if (pageSize > 0)
                    {
                        if (startIndex > 0)
                        {
                            // Removing up to startIndex rows leaves the requested page at the
                            // front, and Take then cuts it to the page size.
                            clicks.RemoveRange(0, Math.Min(startIndex, clicks.Count));
                        }
                        clicks = clicks.Take(pageSize).ToList();
                    }

                    var finalClickData = clicks.Select(click => new PagedDataItem<ClicksByUser>()
                    {
                        ClickData = click,
                        Percentage = Math.Round((((double)click.ClickCount) / totalClicks) * 100, 2)
                    });

                    var finalData = new PagedData<ClicksByUser>()
                    {
                        TotalClicks = totalClicks,
                        TotalItems = totalItems,
                        Items = finalClickData
                    };

                    return finalData;
                }
                catch (Exception e)
                {
                    LoggingService.LogError(LoggingCategories.Analytics, "Unable to retrieve clicks by user data.", e);
                    throw;
                }
            }
        }

        /// <summary>
        /// Gets the clicks by content.
        /// </summary>
        /// <param name="startDate">The start date.</param>
        /// <param name="endDate">The end date.</param>
        /// <param name="webApplicationId">The web application id.</param>
        /// <param name="siteId">The site id.</param>
        /// <param name="locale">The locale.</param>
        /// <param name="pageSize">Size of the page.</param>
        /// <param name="pageNumber">The page number.</param>
        /// <param name="sortField">The sort field.</param>
        /// <param name="ascending">if set to <c>true</c> [ascending].</param>
        /// <returns>The click data.</returns>
        public PagedData<ClicksByContent> GetClicksByContent(DateTime startDate, DateTime endDate, Guid webApplicationId, Guid siteId, int locale, int pageSize, int pageNumber, string sortField, bool ascending)
        {
            using (new SPMonitoredScope("RenmeTo Analytics Service - GetClicksByContent()"))
            {
                try
                {
                    // Dates are based on the user's time zone and need to be converted to universal dates
                    startDate = startDate.ToUniversalTime();
                    endDate = endDate.ToUniversalTime();

                    // Content rows are sorted only by URL or click count; every other sort field
                    // falls back to click count.
                    var clicks = AnalyticsManagement.GetClicksByContent(startDate, endDate, webApplicationId, siteId, locale);

                    if (string.IsNullOrEmpty(sortField))
                    {
                        sortField = "clicks";
                    }
                    else
                    {
                        sortField = sortField.ToLower();
                    }

                    if (ascending)
                    {
                        if (sortField == "url")
                        {
                            clicks = clicks.OrderBy(c => c.Url).ToList();
                        }
                        else
                        {
                            clicks = clicks.OrderBy(c => c.ClickCount).ToList();
                        }
                    }
                    else
                    {
                        if (sortField == "url")
                        {
                            clicks = clicks.OrderByDescending(c => c.Url).ToList();
                        }
                        else
                        {
                            clicks = clicks.OrderByDescending(c => c.ClickCount).ToList();
                        }
                    }

                    // Totals and the start index follow the same paging rules as the other paged
                    // reports.
                    var totalItems = clicks.Count;
                    var startIndex = pageSize * (pageNumber - 1);
                    var totalClicks = clicks.Sum(c => c.ClickCount);

                    if (pageSize > 0)
                    {
                        if (startIndex > 0)
                        {
                            clicks.RemoveRange(0, Math.Min(startIndex, clicks.Count));
                        }
                        clicks = clicks.Take(pageSize).ToList();
                    }

                    var finalClickData = clicks.Select(click => new PagedDataItem<ClicksByContent>()
                    {
                        ClickData = click,
                        Percentage = Math.Round((((double)click.ClickCount) / totalClicks) * 100, 2)
                    });

                    var finalData = new PagedData<ClicksByContent>()
                    {
                        TotalClicks = totalClicks,
                        TotalItems = totalItems,
                        Items = finalClickData
                    };

                    return finalData;
                }
                catch (Exception e)
                {
                    LoggingService.LogError(LoggingCategories.Analytics, "Unable to retrieve clicks by content data.", e);
                    throw;
                }
            }
        }

        /// <summary>
        /// Adds the empty entries if needed.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="clicks">The clicks.</param>
        /// <param name="startDate">The start date.</param>
        /// <param name="endDate">The end date.</param>
        /// <param name="rangeGroupType">Type of the range group.</param>
        private void AddEmptyEntries<T>(List<T> clicks, DateTime startDate, DateTime endDate, AnalyticsManagement.RangeGroupType rangeGroupType) where T : ClicksBase, new()
        {
            using (new SPMonitoredScope("RenmeTo Analytics Service - AddEmptyEntries()"))
            {
                // Equal start and end dates produce no padding, so a single-instant range returns
                // only the stored rows.
                if (startDate != endDate)
                {
                    var currentDate = startDate;
                    // The loop walks from startDate in steps of one day, one week or one calendar
                    // month. At each step it adds a zero-count row if no row has exactly that
                    // Date. The match uses full DateTime equality, so a stored row at another time
                    // of day on the same date does not count.
                    while (currentDate <= endDate)
                    {
                        // This is a linear search over the list, which grows as rows are added, so
                        // a long range with day steps costs steps times rows.
                        var click = clicks.FirstOrDefault(cd => cd.Date == currentDate);

                        if (click == null)
                        {
                            // Add the lower range value
                            clicks.Add(new T
                            {
                                Date = currentDate,
                                ClickCount = 0
                            });
                        }

                        // For example, with day steps from day 1 to day 3, the loop checks day 1,
                        // day 2 and day 3, then steps past the end.
                        if (rangeGroupType == AnalyticsManagement.RangeGroupType.Day)
                        {
                            currentDate = currentDate.AddDays(1);
                        }
                        else if (rangeGroupType == AnalyticsManagement.RangeGroupType.Week)
                        {
                            currentDate = currentDate.AddDays(7);
                        }
                        else if (rangeGroupType == AnalyticsManagement.RangeGroupType.Month)
                        {
                            // AddMonths keeps the day of the month where it can and clamps it to
                            // the last day of shorter months, so the steps are not a fixed number
                            // of days.
                            currentDate = currentDate.AddMonths(1);
                        }

                        // Once a step passes endDate, a row at exactly endDate is ensured. For
                        // example, with week steps from day 1 to day 10, rows are checked at day 1
                        // and day 8, the step to day 15 passes the end, and a day 10 row is added
                        // if missing. The loop then ends.
                        if (currentDate > endDate)
                        {
                            click = clicks.FirstOrDefault(cd => cd.Date == endDate);

                            if (click == null)
                            {
                                // Add the upper range value
                                clicks.Add(new T
                                {
                                    Date = endDate,
                                    ClickCount = 0
                                });
                            }
                        }
                    }
                }
            }
        }
    }
}
