/*
 * Records ribbon item clicks in a staging database and later rolls them up into warehouse tables
 * that the Get methods query. InsertActivity writes one staged row per click. ProcessActivities
 * reads staged rows in batches of BatchSize and resolves each row's provider list and list item in
 * SharePoint. It adds the clicks to per-dimension aggregates on one Activity object, saves
 * providers and items first so new providers get warehouse ids, then writes each click table and
 * deletes the batch. The Get methods apply optional filters and HTML-encode text columns, and a
 * farm property holds the enabled switch that IsEnabled and SetIsEnabled read and write.
 */
using System;
using HttpBrowserCapabilities = System.Web.HttpBrowserCapabilities;
using System.Xml;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Data.SqlClient;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Administration.Claims;
using ZentaRel.RenmeTo.Data;
using ZentaRel.RenmeTo.Data.ActivityData;
using RibbonItem = ZentaRel.RenmeTo.Data.ActivityData.RibbonItem;
using System.Data;
using System.Collections;
using System.Collections.Specialized;


namespace ZentaRel.RenmeTo.Utilities
{
    public partial class AnalyticsManagement
    {
        #region Constants
        
        private const int BatchSize = 500;

        #endregion
        #region Methods
        
        /// <summary>
        /// Reads the farm-level switch under elevated privileges. A missing property counts as
        /// enabled. A present value goes through Boolean.TryParse, which ignores case, so "True" or
        /// "true" give true. Text that fails to parse, such as "yes", leaves result false and
        /// reports the feature as disabled.
        /// </summary>
        public static bool IsEnabled() {
            bool result = false;

            // The delegate sets result and the method reads it after the call returns;
            // RunWithElevatedPrivileges runs the delegate synchronously before returning, so the
            // value is ready by then.
            SPSecurity.RunWithElevatedPrivileges(delegate() {
                SPFarm farm = SPFarm.Local;

                // If we do not find an analytics configuration property, then analytics are enabled by default
                if (farm.Properties["RenmeTo::AnalyticsEnabled"] == null) {
                    result = true;
                }
                else {
                    Boolean.TryParse(farm.Properties["RenmeTo::AnalyticsEnabled"].ToString(), out result);
                }
            });

            return result;
        }

        /// <summary>
        /// Stores the switch as enabled.ToString(), which gives "True" or "False", and IsEnabled
        /// parses that text back unchanged. farm.Update persists the property bag change to the
        /// farm configuration; setting the property alone would not save it.
        /// </summary>
        public static void SetIsEnabled(Boolean enabled) {
            SPSecurity.RunWithElevatedPrivileges(delegate() {
                SPFarm farm = SPFarm.Local;

                farm.Properties["RenmeTo::AnalyticsEnabled"] = enabled.ToString();
                farm.Update();
            });
        }

        /// <summary>
        /// Writes one click to staging through the InsertActivity stored procedure. Web
        /// application, site, web, user and time come from the current request, while the ribbon
        /// item and its provider's location are passed in. Nothing is written when there is no HTTP
        /// context or SPContext, when the staging database is not set up, or when the insert
        /// throws. A throw is logged and not rethrown, so a failed write never reaches the caller.
        /// </summary>
        public static void InsertActivity(SPContext context, string userAgent, string url, Guid ribbonItemId, int ribbonItemLocale, string scopeKey, string selectorKey, 
            Guid ribbonProviderWebApplicationId, Guid ribbonProviderSiteId, Guid ribbonProviderWebId, Guid ribbonProviderListId, int ribbonProviderItemId, string source) 
        {

            if (HttpContext.Current == null || context == null) {
                return;
            }

            // These ids and the user login are read from the caller's context before the elevated
            // block, so the staged row carries the site, web and user of the request itself.
            Guid webApplicationId = context.Site.WebApplication.Id;
            Guid siteId = context.Site.ID;
            Guid webId = context.Web.ID;
            String userLogin = null;

            // Ribbon items can be shown for anonymous users - so we can't count on
            // SPWeb.CurrentUser here
            if (context.Web.CurrentUser != null) {
                userLogin = context.Web.CurrentUser.LoginName;
            }
            // Covers both a missing current user and a user with an empty login, so UserLogin is
            // never null or empty in staging. GetClicksByUser later skips claim decoding for this
            // literal value.
            if (String.IsNullOrEmpty(userLogin)) {
                userLogin = "Anonymous";
            }

            // The time is taken in UTC. GetActivityBatch marks the stored value as UTC when
            // reading it back, which keeps the clock value unchanged end to end.
            DateTime dateTime = DateTime.UtcNow;

            StagingDatabase db = new StagingDatabase();

            SPSecurity.RunWithElevatedPrivileges(delegate() {

                // When the staging database is not set up the click is dropped silently, with no
                // log entry.
                if (StagingDatabase.IsDatabaseSetup == false)
                {
                    return;
                }

                using (SqlCommand command = new SqlCommand()) {
                    command.CommandType = CommandType.StoredProcedure;
                    command.CommandText = "InsertActivity";

                    // Parameter building and execution share one try, so a failure in either is
                    // logged under the database category and swallowed.
                    try {
                        command.Parameters.AddWithValue("@WebApplicationId", webApplicationId);
                        command.Parameters.AddWithValue("@SiteId", siteId);
                        command.Parameters.AddWithValue("@WebId", webId);
                        command.Parameters.AddWithValue("@Url", url);
                        command.Parameters.AddWithValue("@UserLogin", userLogin);
                        command.Parameters.AddWithValue("@DateTime", dateTime);
                        command.Parameters.AddWithValue("@UserAgentString", userAgent);
                        command.Parameters.AddWithValue("@RibbonItemId", ribbonItemId);
                        command.Parameters.AddWithValue("@RibbonItemLocale", ribbonItemLocale);
                        command.Parameters.AddWithValue("@ScopeKey", scopeKey);
                        command.Parameters.AddWithValue("@SelectorKey", selectorKey);
                        command.Parameters.AddWithValue("@RibbonProviderWebApplicationId", ribbonProviderWebApplicationId);
                        command.Parameters.AddWithValue("@RibbonProviderSiteId", ribbonProviderSiteId);
                        command.Parameters.AddWithValue("@RibbonProviderWebId", ribbonProviderWebId);
                        command.Parameters.AddWithValue("@RibbonProviderListId", ribbonProviderListId);
                        command.Parameters.AddWithValue("@RibbonProviderItemId", ribbonProviderItemId);
                        command.Parameters.AddWithValue("@Source", source);

                        db.ExecuteNonQuery(command, false);
                    }
                    catch (Exception e) {
                        LoggingService.LogError(LoggingCategories.Database, "Unable to write RenmeTo activity!", e);
                    }
                }
            });
        }
    
        /// <summary>
        /// Rolls staged clicks into the warehouse. Known providers and items are loaded once and
        /// kept across batches, so later batches see providers created by earlier ones. Each pass
        /// reads a batch, aggregates it inside an elevated block, saves providers, items and every
        /// click table, and only then deletes the batch. An exception anywhere leaves the loop with
        /// that batch still staged. The finally block disposes the webs and sites opened for cached
        /// provider lists on every exit, including the early return on an empty batch.
        /// </summary>
        public static void ProcessActivities() {
            Activity activity = new Activity();
            activity.AllRibbonProviders = GetRibbonProviders();
            activity.AllRibbonItems = GetRibbonItems();

            // Hub ids are read once per run: the farm-wide hub site id, plus one id for each web
            // application that has the property. A value that is not a valid GUID makes the Guid
            // constructor throw, which ends the run before any batch is read.
            SPFarm farm = SPFarm.Local;
            Guid farmHubId = Guid.Empty;
            List<Guid> webAppHubIds = new List<Guid>();

            if (farm.Properties["RenmeTo::HelpProviderHubSite"] != null) {
                farmHubId = new Guid(farm.Properties["RenmeTo::HelpProviderHubSite"].ToString());
            }

            foreach (SPWebApplication webApp in SPWebService.ContentService.WebApplications) {
                if (webApp.Properties["RenmeTo::HelpProviderHubSite"] != null) {
                    webAppHubIds.Add(new Guid(webApp.Properties["RenmeTo::HelpProviderHubSite"].ToString()));
                }
            }

            // Caches shared by every batch. ribbonProviders maps a list id to its open SPList, and
            // ribbonItems maps the text "listId_itemId" to the fetched list item. Keeping them for
            // the whole run avoids reopening the same list and item for each click. The lists'
            // webs and sites stay open until the finally block.
            Dictionary<Guid, SPList> ribbonProviders = new Dictionary<Guid, SPList>();
            Dictionary<String, SPListItem> ribbonItems = new Dictionary<String, SPListItem>();

            try {
                while (true) {
                    // Each call returns at most BatchSize rows, in the order the GetActivities
                    // procedure yields them.
                    List<ActivityData> activities = GetActivityBatch();

                    LoggingService.LogMessage(LoggingCategories.AnalyticsJob, String.Format("Retrieved {0} activities from the staging database.", activities.Count));

                    // An empty batch ends the run. This happens when the previous batch held
                    // exactly BatchSize rows: 1,000 staged rows give passes of 500, 500 and then
                    // 0.
                    if (activities.Count == 0) {
                        return;
                    }

                    // Because of the elevation, the SPSite and SPWeb objects that
                    // ParseActivityData opens for provider lists carry elevated rights. The cached
                    // lists keep those rights for later batches too.
                    SPSecurity.RunWithElevatedPrivileges(delegate() {
                        ParseActivityData(activity, farmHubId, webAppHubIds, ribbonProviders, ribbonItems, activities);
                    });

                    // Providers are saved before items and before item clicks. Saving assigns
                    // warehouse ids to new providers, and SetRibbonItems and SetClicksByItem copy
                    // those ids into records whose provider id is still zero or less. Each click
                    // writer empties its list after writing, so the next batch starts with no
                    // click totals, while the provider and item lists remain.
                    SetRibbonProviders(activity);
                    SetRibbonItems(activity);
                    SetClicks(activity);
                    SetClicksByBrowser(activity);
                    SetClicksByContent(activity);
                    SetClicksByItem(activity);
                    SetClicksByScope(activity);
                    SetClicksBySelector(activity);
                    SetClicksBySource(activity);
                    SetClicksByUser(activity);
                    // The count passed is the number of rows just aggregated, so the delete
                    // matches this batch in size. It runs only after every writer above has
                    // returned without throwing.
                    DeleteActivityBatch(activities.Count);

                    if (activities.Count < BatchSize) {
                        break;
                    }
                }
            }
            finally {
                // Disposes the web and site behind each cached list. Lists that failed to open had
                // their web and site disposed in ParseActivityData and never reached the
                // dictionary.
                foreach (SPList ribbonProviderList in ribbonProviders.Values) {
                    ribbonProviderList.ParentWeb.Dispose();
                    ribbonProviderList.ParentWeb.Site.Dispose();
                }
            }
        }

        /// <summary>
        /// Turns one batch of staged rows into aggregate records on activity. For each row it finds
        /// or creates the provider, then opens and caches the provider's list and the clicked list
        /// item. It refreshes the item's display details when the list item's Modified time has
        /// changed. It then counts the click in each aggregate, adding to a record whose Key
        /// matches or creating one with ClickCount 1. A row whose list or list item cannot be
        /// opened adds no clicks, but is still deleted with its batch.
        /// </summary>
        private static void ParseActivityData(Activity activity, Guid farmHubId, List<Guid> webAppHubIds, Dictionary<Guid, SPList> ribbonProviders, Dictionary<String, SPListItem> ribbonItems, List<ActivityData> activities) {
            foreach (ActivityData data in activities) {
                // A provider is identified by all four location ids together. This is a linear
                // search over the list, repeated for every row.
                RibbonProvider ribbonProvider = activity.AllRibbonProviders.FirstOrDefault(rp => rp.WebApplicationId == data.RibbonProviderWebApplicationId && rp.SiteId == data.RibbonProviderSiteId
                    && rp.WebId == data.RibbonProviderWebId && rp.ListId == data.RibbonProviderListId);

                if (ribbonProvider == null) {
                    ribbonProvider = new RibbonProvider();

                    // -1 marks a provider not yet in the warehouse. SetRibbonProviders sends it as
                    // NULL and reads the assigned id back into this object. Setting Modified
                    // queues it for that save.
                    ribbonProvider.RibbonProviderId = -1;
                    ribbonProvider.WebApplicationId = data.RibbonProviderWebApplicationId;
                    ribbonProvider.SiteId = data.RibbonProviderSiteId;
                    ribbonProvider.WebId = data.RibbonProviderWebId;
                    ribbonProvider.ListId = data.RibbonProviderListId;
                    // The hub flags compare the provider's site id with the farm hub id and with
                    // the web application hub ids read in ProcessActivities.
                    ribbonProvider.IsFarmHub = farmHubId == data.RibbonProviderSiteId;
                    ribbonProvider.IsWebApplicationHub = webAppHubIds.Contains(data.RibbonProviderSiteId);
                    ribbonProvider.Modified = true;

                    activity.AllRibbonProviders.Add(ribbonProvider);
                }
                else {
                    // For a known provider the flags are rewritten, and the provider marked for
                    // saving, only when the hub settings differ from what was loaded. An unchanged
                    // provider causes no warehouse write.
                    if (ribbonProvider.IsFarmHub != (farmHubId == data.RibbonProviderSiteId)) {
                        ribbonProvider.IsFarmHub = farmHubId == data.RibbonProviderSiteId;
                        ribbonProvider.Modified = true;
                    }

                    if (ribbonProvider.IsWebApplicationHub != webAppHubIds.Contains(data.RibbonProviderSiteId)) {
                        ribbonProvider.IsWebApplicationHub = webAppHubIds.Contains(data.RibbonProviderSiteId);
                        ribbonProvider.Modified = true;
                    }
                }

                // Each provider list is opened once per run. A failure to open the site or web, or
                // to find the list, is logged and the row then adds no clicks.
                if (!ribbonProviders.ContainsKey(ribbonProvider.ListId)) {
                    // The site and web of a cached list stay open while the job uses it; ProcessActivities disposes them at its end.
                    SPSite site = null;
                    SPWeb web = null;
                    try {
                        site = new SPSite(ribbonProvider.SiteId);
                        web = site.OpenWeb(ribbonProvider.WebId);
                        try {
                            // The inner try keeps list lookup errors apart from site and web open
                            // errors. Both kinds are only logged.
                            SPList ribbonProviderList = web.Lists[ribbonProvider.ListId];

                            if (ribbonProviderList != null) {
                                ribbonProviders.Add(ribbonProviderList.ID, ribbonProviderList);
                            }
                        }
                        catch (Exception e) {
                            LoggingService.LogError(LoggingCategories.AnalyticsJob, e);
                        }
                    }
                    catch (Exception e) {
                        LoggingService.LogError(LoggingCategories.AnalyticsJob, e);
                    }

                    // If the list did not end up in the cache, nothing else will dispose this site
                    // and web, so they are disposed here. A cached list keeps them open until
                    // ProcessActivities finishes. When the SPSite constructor threw, site is still
                    // null and nothing was opened.
                    if (site != null && !ribbonProviders.ContainsKey(ribbonProvider.ListId)) {
                        if (web != null) {
                            web.Dispose();
                        }
                        site.Dispose();
                    }
                }

                // Only rows whose provider list is cached go on to resolve the list item and count
                // clicks.
                if (ribbonProviders.ContainsKey(ribbonProvider.ListId)) {
                    SPList ribbonItemList = ribbonProviders[ribbonProvider.ListId];
                    SPListItem ribbonItemListItem = null;

                    // List items are cached under the list GUID, an underscore and the item id;
                    // item 42 gives a key ending in "_42". A failed GetItemById is logged and not
                    // cached, so every later row for that item tries again.
                    if (!ribbonItems.ContainsKey(ribbonItemList.ID + "_" + data.RibbonProviderItemId)) {
                        try {
                            ribbonItemListItem = ribbonItemList.GetItemById(data.RibbonProviderItemId);
                            ribbonItems.Add(ribbonItemList.ID + "_" + data.RibbonProviderItemId, ribbonItemListItem);
                        }
                        catch (Exception e) {
                            LoggingService.LogError(LoggingCategories.AnalyticsJob, e);
                        }
                    }
                    else {
                        ribbonItemListItem = ribbonItems[ribbonItemList.ID + "_" + data.RibbonProviderItemId];
                    }

                    if (ribbonItemListItem != null) {
                        // A candidate item is built first so its Key can be compared with known
                        // items. When one matches, the existing object is used instead, so its
                        // LastModified and details carry over between rows and batches.
                        RibbonItem ribbonItem = new RibbonItem();
                        ribbonItem.RibbonItemId = data.RibbonItemId;
                        ribbonItem.RibbonProviderId = ribbonProvider.RibbonProviderId;
                        ribbonItem.RibbonItemLocale = data.RibbonItemLocale;
                        ribbonItem.RibbonProvider = ribbonProvider;

                        if (activity.AllRibbonItems.Any(ri => ri.Key == ribbonItem.Key)) {
                            ribbonItem = activity.AllRibbonItems.First(ri => ri.Key == ribbonItem.Key);
                        }
                        else {
                            // New items start with a LastModified at the very start of the
                            // DateTime range, which no real Modified value matches. The block
                            // below therefore reads their details from the list item the first
                            // time they appear.
                            ribbonItem.SPItemId = data.RibbonProviderItemId;
                            ribbonItem.LastModified = DateTime.MinValue.ToUniversalTime();

                            activity.AllRibbonItems.Add(ribbonItem);
                        }

                        // The list item's Modified field is parsed from its text form and
                        // converted to UTC, so it compares with LastModified values that
                        // GetRibbonItems loads as UTC.
                        DateTime modified = DateTime.Parse(ribbonItemListItem[SPBuiltInFieldId.Modified].ToString()).ToUniversalTime();

                        // Details are refreshed only when the time differs. An unchanged item
                        // keeps its stored title, link and other fields and is not written again.
                        if (ribbonItem.LastModified != modified) {
                            ribbonItem.Modified = true;
                            ribbonItem.LastModified = modified;

                            if (ribbonItemListItem[ribbonItemList.Fields.GetFieldByInternalName("RenmeToXml").Id] != null) {
                                string renmeToXml = ribbonItemListItem[ribbonItemList.Fields.GetFieldByInternalName("RenmeToXml").Id].ToString();

                                if (!String.IsNullOrEmpty(renmeToXml)) {
                                    XmlDocument doc = new XmlDocument();
                                    // With no XmlResolver, LoadXml does not fetch external
                                    // entities or DTDs referenced by the field's XML.
                                    doc.XmlResolver = null;
                                    doc.LoadXml(renmeToXml);

                                    XmlNodeList items = doc.SelectNodes("//Item");

                                    if (items != null && items.Count > 0) {
                                        // Picks the Item for this click's locale that has both a
                                        // non-empty Title and a non-empty Link. In XPath a missing
                                        // attribute makes the != comparison false, so both
                                        // attributes must be present. For locale 1033 the query is
                                        // //Item[@Locale='1033' and @Title!='' and @Link!=''].
                                        // Without such an entry the first Item with an empty
                                        // Locale is used, and when neither exists the item keeps
                                        // its previous details.
                                        XmlElement currentItem = doc.SelectSingleNode(String.Format("//Item[@Locale='{0}' and @Title!='' and @Link!='']", ribbonItem.RibbonItemLocale)) as XmlElement;
                                        
                                        if (currentItem == null) {
                                            currentItem = doc.SelectSingleNode("//Item[@Locale='']") as XmlElement;
                                        }

                                        if (currentItem != null) {
                                            // GetAttribute returns an empty string for a missing
                                            // attribute, so an absent Description, Viewer or Group
                                            // becomes empty text rather than null.
                                            ribbonItem.RibbonItemTitle = currentItem.GetAttribute("Title");
                                            ribbonItem.RibbonItemDescription = currentItem.GetAttribute("Description");
                                            ribbonItem.RibbonItemViewer = currentItem.GetAttribute("Viewer");
                                            ribbonItem.RibbonItemGroup = currentItem.GetAttribute("Group");
                                            ribbonItem.RibbonItemLink = currentItem.GetAttribute("Link");
                                        }
                                    }
                                }
                            }
                        }

                        // Every aggregate below follows one pattern: build a record with
                        // ClickCount 1, and if a record with the same Key already exists, add 1 to
                        // that record instead. Three rows sharing a Key end up as one record with
                        // ClickCount 3. Each lookup is linear over its list.
                        Clicks clicks = new Clicks();
                        clicks.WebApplicationId = data.WebApplicationId;
                        clicks.SiteId = data.SiteId;
                        clicks.RibbonItemLocale = data.RibbonItemLocale;
                        clicks.Date = data.DateTime;
                        clicks.ClickCount = 1;

                        if (activity.AllClicks.Any(cl => cl.Key == clicks.Key)) {
                            activity.AllClicks.First(cl => cl.Key == clicks.Key).ClickCount += 1;
                        }
                        else {
                            activity.AllClicks.Add(clicks);
                        }

                        // Browser and major version are worked out from the stored User-Agent text
                        // through the ASP.NET browser definitions, using the request helper at the
                        // end of this class.
                        HttpBrowserCapabilities browserCapabilities = GetBrowserCapabilities(data.UserAgentString);

                        ClicksByBrowser clicksByBrowser = new ClicksByBrowser();
                        clicksByBrowser.WebApplicationId = data.WebApplicationId;
                        clicksByBrowser.SiteId = data.SiteId;
                        clicksByBrowser.RibbonItemLocale = data.RibbonItemLocale;
                        clicksByBrowser.Browser = browserCapabilities.Browser;
                        clicksByBrowser.Version = browserCapabilities.MajorVersion;
                        clicksByBrowser.Date = data.DateTime;
                        clicksByBrowser.ClickCount = 1;

                        if (activity.AllClicksByBrowser.Any(cl => cl.Key == clicksByBrowser.Key)) {
                            activity.AllClicksByBrowser.First(cl => cl.Key == clicksByBrowser.Key).ClickCount += 1;
                        }
                        else {
                            activity.AllClicksByBrowser.Add(clicksByBrowser);
                        }

                        // Content records are the only ones here that carry the web id and the
                        // page URL of the click.
                        ClicksByContent clicksByContent = new ClicksByContent();
                        clicksByContent.WebApplicationId = data.WebApplicationId;
                        clicksByContent.SiteId = data.SiteId;
                        clicksByContent.WebId = data.WebId;
                        clicksByContent.RibbonItemLocale = data.RibbonItemLocale;
                        clicksByContent.Url = data.Url;
                        clicksByContent.Date = data.DateTime;
                        clicksByContent.ClickCount = 1;

                        if (activity.AllClicksByContent.Any(cl => cl.Key == clicksByContent.Key)) {
                            activity.AllClicksByContent.First(cl => cl.Key == clicksByContent.Key).ClickCount += 1;
                        }
                        else {
                            activity.AllClicksByContent.Add(clicksByContent);
                        }

                        // The provider id copied here is -1 for a provider first seen in this run.
                        // SetClicksByItem replaces it with the id that SetRibbonProviders
                        // assigned, and it needs the RibbonItem reference to find that id.
                        ClicksByItem clicksByItem = new ClicksByItem();
                        clicksByItem.WebApplicationId = data.WebApplicationId;
                        clicksByItem.SiteId = data.SiteId;
                        clicksByItem.RibbonProviderId = ribbonProvider.RibbonProviderId;
                        clicksByItem.RibbonItemId = data.RibbonItemId;
                        clicksByItem.RibbonItemLocale = data.RibbonItemLocale;
                        clicksByItem.Date = data.DateTime;
                        clicksByItem.ClickCount = 1;
                        clicksByItem.RibbonItem = ribbonItem;

                        if (activity.AllClicksByItem.Any(cl => cl.Key == clicksByItem.Key)) {
                            activity.AllClicksByItem.First(cl => cl.Key == clicksByItem.Key).ClickCount += 1;
                        }
                        else {
                            activity.AllClicksByItem.Add(clicksByItem);
                        }

                        // Scope and selector records are made only for rows that have a key; rows
                        // without one are counted in the other tables only.
                        if (!String.IsNullOrEmpty(data.ScopeKey)) {
                            ClicksByScope clicksByScope = new ClicksByScope();
                            clicksByScope.WebApplicationId = data.WebApplicationId;
                            clicksByScope.SiteId = data.SiteId;
                            clicksByScope.RibbonItemLocale = data.RibbonItemLocale;
                            clicksByScope.ScopeKey = data.ScopeKey;
                            clicksByScope.Date = data.DateTime;
                            clicksByScope.ClickCount = 1;

                            if (activity.AllClicksByScope.Any(cl => cl.Key == clicksByScope.Key)) {
                                activity.AllClicksByScope.First(cl => cl.Key == clicksByScope.Key).ClickCount += 1;
                            }
                            else {
                                activity.AllClicksByScope.Add(clicksByScope);
                            }
                        }

                        if (!String.IsNullOrEmpty(data.SelectorKey)) {
                            ClicksBySelector clicksBySelector = new ClicksBySelector();
                            clicksBySelector.WebApplicationId = data.WebApplicationId;
                            clicksBySelector.SiteId = data.SiteId;
                            clicksBySelector.RibbonItemLocale = data.RibbonItemLocale;
                            clicksBySelector.SelectorKey = data.SelectorKey;
                            clicksBySelector.Date = data.DateTime;
                            clicksBySelector.ClickCount = 1;

                            if (activity.AllClicksBySelector.Any(cl => cl.Key == clicksBySelector.Key)) {
                                activity.AllClicksBySelector.First(cl => cl.Key == clicksBySelector.Key).ClickCount += 1;
                            }
                            else {
                                activity.AllClicksBySelector.Add(clicksBySelector);
                            }
                        }

                        ClicksBySource clicksBySource = new ClicksBySource();
                        clicksBySource.WebApplicationId = data.WebApplicationId;
                        clicksBySource.SiteId = data.SiteId;
                        clicksBySource.RibbonItemLocale = data.RibbonItemLocale;
                        clicksBySource.Source = data.Source;
                        clicksBySource.Date = data.DateTime;
                        clicksBySource.ClickCount = 1;

                        if (activity.AllClicksBySource.Any(cl => cl.Key == clicksBySource.Key)) {
                            activity.AllClicksBySource.First(cl => cl.Key == clicksBySource.Key).ClickCount += 1;
                        }
                        else {
                            activity.AllClicksBySource.Add(clicksBySource);
                        }

                        // User records use the login as staged, which InsertActivity sets to
                        // "Anonymous" when the request had no login.
                        ClicksByUser clicksByUser = new ClicksByUser();
                        clicksByUser.WebApplicationId = data.WebApplicationId;
                        clicksByUser.SiteId = data.SiteId;
                        clicksByUser.RibbonItemLocale = data.RibbonItemLocale;
                        clicksByUser.UserLogin = data.UserLogin;
                        clicksByUser.Date = data.DateTime;
                        clicksByUser.ClickCount = 1;

                        if (activity.AllClicksByUser.Any(cl => cl.Key == clicksByUser.Key)) {
                            activity.AllClicksByUser.First(cl => cl.Key == clicksByUser.Key).ClickCount += 1;
                        }
                        else {
                            activity.AllClicksByUser.Add(clicksByUser);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads up to BatchSize staged rows through GetActivities. Columns are matched by name, so
        /// their order does not matter and unknown columns are ignored. UserLogin, ScopeKey and
        /// SelectorKey may be NULL and then keep their default. Every other column is read with its
        /// typed getter and no null check, so it is expected to hold a value.
        /// </summary>
        private static List<ActivityData> GetActivityBatch() {
            List<ActivityData> activities = new List<ActivityData>();

            SPSecurity.RunWithElevatedPrivileges(delegate() {
                StagingDatabase db = new StagingDatabase();

                using (SqlCommand command = new SqlCommand()) {
                    command.CommandType = CommandType.StoredProcedure;
                    command.CommandText = "GetActivities";
                    command.Parameters.AddWithValue("@count", BatchSize);

                    try {
                        using (SqlDataReader reader = db.ExecuteReader(command)) {
                            while (reader.Read()) {
                                ActivityData data = new ActivityData();

                                for (int i = 0; i < reader.FieldCount; i++) {
                                    switch (reader.GetName(i)) {
                                        case "WebApplicationId": data.WebApplicationId = reader.GetGuid(i); break;
                                        case "SiteId": data.SiteId = reader.GetGuid(i); break;
                                        case "WebId": data.WebId = reader.GetGuid(i); break;
                                        case "Url": data.Url = reader.GetString(i); break;
                                        case "UserLogin": if (!reader.IsDBNull(i)) data.UserLogin = reader.GetString(i); break;
                                        // SQL Server returns the time with an unspecified kind.
                                        // Marking it UTC matches the DateTime.UtcNow written by
                                        // InsertActivity without shifting the value.
                                        case "DateTime": data.DateTime = DateTime.SpecifyKind(reader.GetDateTime(i), DateTimeKind.Utc); break;
                                        case "UserAgentString": data.UserAgentString = reader.GetString(i); break;
                                        case "RibbonItemId": data.RibbonItemId = reader.GetGuid(i); break;
                                        case "RibbonItemLocale": data.RibbonItemLocale = reader.GetInt32(i); break;
                                        case "ScopeKey": if (!reader.IsDBNull(i)) data.ScopeKey = reader.GetString(i); break;
                                        case "SelectorKey": if (!reader.IsDBNull(i)) data.SelectorKey = reader.GetString(i); break;
                                        case "RibbonProviderWebApplicationId": data.RibbonProviderWebApplicationId = reader.GetGuid(i); break;
                                        case "RibbonProviderSiteId": data.RibbonProviderSiteId = reader.GetGuid(i); break;
                                        case "RibbonProviderWebId": data.RibbonProviderWebId = reader.GetGuid(i); break;
                                        case "RibbonProviderListId": data.RibbonProviderListId = reader.GetGuid(i); break;
                                        case "RibbonProviderItemId": data.RibbonProviderItemId = reader.GetInt32(i); break;
                                        case "Source": data.Source = reader.GetString(i); break;
                                    }
                                }

                                activities.Add(data);
                            }
                        }
                    }
                    finally {
                        // The connection is closed here only if the reader call left an open one
                        // on the command. The using block has already disposed the reader by this
                        // point.
                        if (command.Connection != null && command.Connection.State == ConnectionState.Open) {
                            command.Connection.Close();
                        }
                    }
                }
            });

            return activities;
        }

        /// <summary>
        /// Asks DeleteActivities to remove batchSize staged rows. Unlike the staging insert, it
        /// adds no exception handling of its own, so a failure propagates to ProcessActivities.
        /// </summary>
        private static void DeleteActivityBatch(int batchSize) {
            SPSecurity.RunWithElevatedPrivileges(delegate() {
                StagingDatabase db = new StagingDatabase();

                using (SqlCommand command = new SqlCommand()) {
                    command.CommandType = CommandType.StoredProcedure;
                    command.CommandText = "DeleteActivities";
                    command.Parameters.AddWithValue("@count", batchSize);

                    db.ExecuteNonQuery(command, false);
                }
            });
        }

        /// <summary>
        /// Copies one named column of a RibbonProviders row into data and skips columns it does not
        /// know. GetRibbonProviders uses it to fill new objects. SetRibbonProviders uses it to copy
        /// the row stored for a new provider back into the same object.
        /// </summary>
        private static void ReadRibbonProviderValues(SqlDataReader reader, RibbonProvider data, int i)
        {
            switch (reader.GetName(i))
            {
                case "RibbonProviderId": data.RibbonProviderId = reader.GetInt32(i); break;
                case "WebApplicationId": data.WebApplicationId = reader.GetGuid(i); break;
                case "SiteId": data.SiteId = reader.GetGuid(i); break;
                case "WebId": data.WebId = reader.GetGuid(i); break;
                case "ListId": data.ListId = reader.GetGuid(i); break;
                case "IsFarmHub": data.IsFarmHub = reader.GetBoolean(i); break;
                case "IsWebApplicationHub": data.IsWebApplicationHub = reader.GetBoolean(i); break;
            }
        }

        /// <summary>
        /// Writes every provider flagged Modified through SetRibbonProvider over one connection. An
        /// existing provider, with an id above 0, is sent with its id. A new one is sent with a
        /// NULL id, and each row the procedure returns is copied back into the object, which is how
        /// the provider gets its warehouse id. Flags are cleared one at a time, so after a failure
        /// the providers not yet written stay flagged.
        /// </summary>
        private static void SetRibbonProviders(Activity activity) {
            if (!activity.AllRibbonProviders.Any(rp => rp.Modified)) {
                return;
            }

            LoggingService.LogMessage(LoggingCategories.AnalyticsJob, String.Format("Saving {0} items to the RibbonProviders table.", activity.AllRibbonProviders.Count(rp => rp.Modified)));

            SPSecurity.RunWithElevatedPrivileges(delegate() {
                WarehouseDatabase db = new WarehouseDatabase();

                using (SqlCommand command = new SqlCommand()) {
                    command.CommandType = CommandType.StoredProcedure;
                    command.CommandText = "SetRibbonProvider";

                    // One connection serves the whole loop. It is passed by reference, so the
                    // database helper may replace it, and the finally closes whichever connection
                    // the variable holds by then.
                    SqlConnection connection = db.OpenConnection();

                    try
                    {
                        foreach (RibbonProvider data in activity.AllRibbonProviders)
                        {
                            if (data.Modified)
                            {
                                // The same command is reused for every row, so its parameters are
                                // cleared before each one.
                                command.Parameters.Clear();

                                if (data.RibbonProviderId <= 0)
                                {
                                    command.Parameters.AddWithValue("@RibbonProviderId", DBNull.Value);
                                }
                                else
                                {
                                    command.Parameters.AddWithValue("@RibbonProviderId", data.RibbonProviderId);
                                }

                                command.Parameters.AddWithValue("@WebApplicationId", data.WebApplicationId);
                                command.Parameters.AddWithValue("@SiteId", data.SiteId);
                                command.Parameters.AddWithValue("@WebId", data.WebId);
                                command.Parameters.AddWithValue("@ListId", data.ListId);
                                command.Parameters.AddWithValue("@IsFarmHub", data.IsFarmHub);
                                command.Parameters.AddWithValue("@IsWebApplicationHub", data.IsWebApplicationHub);

                                if (data.RibbonProviderId > 0)
                                {
                                    db.ExecuteNonQuery(ref connection, command, false);
                                }
                                else
                                {
                                    using (SqlDataReader reader = db.ExecuteReader(ref connection, command))
                                    {
                                        while (reader.Read())
                                        {
                                            for (int i = 0; i < reader.FieldCount; i++)
                                            {
                                                ReadRibbonProviderValues(reader, data, i);
                                            }
                                        }
                                    }
                                }

                                data.Modified = false;
                            }
                        }
                    }
                    finally
                    {
                        if (connection != null && connection.State == ConnectionState.Open)
                        {
                            connection.Close();
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Writes every RibbonItem flagged Modified through SetRibbonItem over one connection,
        /// clearing each flag after its write. Items created for new providers hold a provider id
        /// of zero or less. That id is filled first from the provider object, which
        /// SetRibbonProviders has updated by then, or else from the first provider in
        /// AllRibbonProviders with the same list id. If neither yields a positive id, the item is
        /// written with the id it already has.
        /// </summary>
        private static void SetRibbonItems(Activity activity) {
            if (!activity.AllRibbonItems.Any(ri => ri.Modified)) {
                return;
            }

            LoggingService.LogMessage(LoggingCategories.AnalyticsJob, String.Format("Saving {0} items to the RibbonItems table.", activity.AllRibbonItems.Count(ri => ri.Modified)));

            WarehouseDatabase db = new WarehouseDatabase();

            SPSecurity.RunWithElevatedPrivileges(delegate() {
                using (SqlCommand command = new SqlCommand()) {
                    command.CommandType = CommandType.StoredProcedure;
                    command.CommandText = "SetRibbonItem";

                    SqlConnection connection = db.OpenConnection();

                    try {
                        foreach (RibbonItem ribbonItem in activity.AllRibbonItems) {
                            if (ribbonItem.Modified) {
                                command.Parameters.Clear();

                                if (ribbonItem.RibbonProviderId <= 0) {
                                    if (ribbonItem.RibbonProvider.RibbonProviderId > 0) {
                                        ribbonItem.RibbonProviderId = ribbonItem.RibbonProvider.RibbonProviderId;
                                    }
                                    else {
                                        RibbonProvider ribbonProvider = activity.AllRibbonProviders.FirstOrDefault(rp => rp.ListId == ribbonItem.RibbonProvider.ListId);

                                        if (ribbonProvider != null) {
                                            ribbonItem.RibbonProviderId = ribbonProvider.RibbonProviderId;
                                        }
                                    }
                                }

                                command.Parameters.AddWithValue("@RibbonProviderId", ribbonItem.RibbonProviderId);
                                command.Parameters.AddWithValue("@RibbonItemId", ribbonItem.RibbonItemId);
                                command.Parameters.AddWithValue("@RibbonItemLocale", ribbonItem.RibbonItemLocale);
                                command.Parameters.AddWithValue("@RibbonItemTitle", ribbonItem.RibbonItemTitle);
                                command.Parameters.AddWithValue("@RibbonItemGroup", ribbonItem.RibbonItemGroup);
                                command.Parameters.AddWithValue("@RibbonItemLink", ribbonItem.RibbonItemLink);
                                command.Parameters.AddWithValue("@RibbonItemDescription", ribbonItem.RibbonItemDescription);
                                command.Parameters.AddWithValue("@RibbonItemViewer", ribbonItem.RibbonItemViewer);
                                command.Parameters.AddWithValue("@SPItemId", ribbonItem.SPItemId);
                                // LastModified is the list item's Modified time in UTC.
                                // GetRibbonItems reads it back as UTC, and ParseActivityData
                                // compares against it to decide whether the details need
                                // refreshing.
                                command.Parameters.AddWithValue("@LastModified", ribbonItem.LastModified);

                                db.ExecuteNonQuery(ref connection, command, false);

                                ribbonItem.Modified = false;
                            }
                        }
                    }
                    finally {
                        if (connection != null && connection.State == ConnectionState.Open) {
                            connection.Close();
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Sends each Clicks aggregate of the current batch to SetClicks, then empties the list.
        /// Clear runs only if every row was sent. An exception skips it and reaches
        /// ProcessActivities, which then neither runs the later writers nor deletes the staging
        /// batch.
        /// </summary>
        private static void SetClicks(Activity activity) {
            if (activity.AllClicks.Count == 0) {
                return;
            }

            LoggingService.LogMessage(LoggingCategories.AnalyticsJob, String.Format("Saving {0} items to the Clicks table.", activity.AllClicks.Count));

            SPSecurity.RunWithElevatedPrivileges(delegate() {
                WarehouseDatabase db = new WarehouseDatabase();

                using (SqlCommand command = new SqlCommand()) {
                    command.CommandType = CommandType.StoredProcedure;
                    command.CommandText = "SetClicks";

                    SqlConnection connection = db.OpenConnection();

                    try {
                        foreach (Clicks data in activity.AllClicks) {
                            command.Parameters.Clear();
                            command.Parameters.AddWithValue("@WebApplicationId", data.WebApplicationId);
                            command.Parameters.AddWithValue("@SiteId", data.SiteId);
                            command.Parameters.AddWithValue("@RibbonItemLocale", data.RibbonItemLocale);
                            command.Parameters.AddWithValue("@Date", data.Date);
                            command.Parameters.AddWithValue("@ClickCount", data.ClickCount);

                            db.ExecuteNonQuery(ref connection, command, false);
                        }

                        // Emptying the list keeps one batch's totals out of the next. The provider
                        // and item lists are never cleared and persist for the whole run.
                        activity.AllClicks.Clear();
                    }
                    finally {
                        if (connection != null && connection.State == ConnectionState.Open) {
                            connection.Close();
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Same pattern as SetClicks, with the browser name and major version taken from the
        /// User-Agent added to each row.
        /// </summary>
        private static void SetClicksByBrowser(Activity activity) {
            if (activity.AllClicksByBrowser.Count == 0) {
                return;
            }

            LoggingService.LogMessage(LoggingCategories.AnalyticsJob, String.Format("Saving {0} items to the ClicksByBrowser table.", activity.AllClicksByBrowser.Count));

            SPSecurity.RunWithElevatedPrivileges(delegate() {
                WarehouseDatabase db = new WarehouseDatabase();

                using (SqlCommand command = new SqlCommand()) {
                    command.CommandType = CommandType.StoredProcedure;
                    command.CommandText = "SetClicksByBrowser";

                    SqlConnection connection = db.OpenConnection();

                    try {
                        foreach (ClicksByBrowser data in activity.AllClicksByBrowser) {
                            command.Parameters.Clear();
                            command.Parameters.AddWithValue("@WebApplicationId", data.WebApplicationId);
                            command.Parameters.AddWithValue("@SiteId", data.SiteId);
                            command.Parameters.AddWithValue("@RibbonItemLocale", data.RibbonItemLocale);
                            command.Parameters.AddWithValue("@Browser", data.Browser);
                            command.Parameters.AddWithValue("@Version", data.Version);
                            command.Parameters.AddWithValue("@Date", data.Date);
                            command.Parameters.AddWithValue("@ClickCount", data.ClickCount);

                            db.ExecuteNonQuery(ref connection, command, false);
                        }

                        activity.AllClicksByBrowser.Clear();
                    }
                    finally {
                        if (connection != null && connection.State == ConnectionState.Open) {
                            connection.Close();
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Same pattern as SetClicks; each row also carries the web id and page URL.
        /// </summary>
        private static void SetClicksByContent(Activity activity) {
            if (activity.AllClicksByContent.Count == 0) {
                return;
            }

            LoggingService.LogMessage(LoggingCategories.AnalyticsJob, String.Format("Saving {0} items to the ClicksByContent table.", activity.AllClicksByContent.Count));

            SPSecurity.RunWithElevatedPrivileges(delegate() {
                WarehouseDatabase db = new WarehouseDatabase();

                using (SqlCommand command = new SqlCommand()) {
                    command.CommandType = CommandType.StoredProcedure;
                    command.CommandText = "SetClicksByContent";

                    SqlConnection connection = db.OpenConnection();

                    try {
                        foreach (ClicksByContent data in activity.AllClicksByContent) {
                            command.Parameters.Clear();
                            command.Parameters.AddWithValue("@WebApplicationId", data.WebApplicationId);
                            command.Parameters.AddWithValue("@SiteId", data.SiteId);
                            command.Parameters.AddWithValue("@WebId", data.WebId);
                            command.Parameters.AddWithValue("@RibbonItemLocale", data.RibbonItemLocale);
                            command.Parameters.AddWithValue("@Url", data.Url);
                            command.Parameters.AddWithValue("@Date", data.Date);
                            command.Parameters.AddWithValue("@ClickCount", data.ClickCount);

                            db.ExecuteNonQuery(ref connection, command, false);
                        }

                        activity.AllClicksByContent.Clear();
                    }
                    finally {
                        if (connection != null && connection.State == ConnectionState.Open) {
                            connection.Close();
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Same pattern as SetClicks, but each record's provider id is resolved first, as in
        /// SetRibbonItems. While the id is zero or less it is taken from the item's provider
        /// object, which SetRibbonProviders has updated, or else found by list id in
        /// AllRibbonProviders.
        /// </summary>
        private static void SetClicksByItem(Activity activity) {
            if (activity.AllClicksByItem.Count == 0) {
                return;
            }

            LoggingService.LogMessage(LoggingCategories.AnalyticsJob, String.Format("Saving {0} items to the ClicksByItem table.", activity.AllClicksByItem.Count));

            SPSecurity.RunWithElevatedPrivileges(delegate() {
                WarehouseDatabase db = new WarehouseDatabase();

                using (SqlCommand command = new SqlCommand()) {
                    command.CommandType = CommandType.StoredProcedure;
                    command.CommandText = "SetClicksByItem";

                    SqlConnection connection = db.OpenConnection();

                    try {
                        foreach (ClicksByItem item in activity.AllClicksByItem) {
                            command.Parameters.Clear();

                            if (item.RibbonProviderId <= 0) {
                                if (item.RibbonItem.RibbonProvider.RibbonProviderId > 0) {
                                    item.RibbonProviderId = item.RibbonItem.RibbonProvider.RibbonProviderId;
                                }
                                else {
                                    RibbonProvider ribbonProvider = activity.AllRibbonProviders.FirstOrDefault(rp => rp.ListId == item.RibbonItem.RibbonProvider.ListId);
                                
                                    if (ribbonProvider != null) {
                                        item.RibbonProviderId = ribbonProvider.RibbonProviderId;
                                    }
                                }
                            }

                            command.Parameters.AddWithValue("@WebApplicationId", item.WebApplicationId);
                            command.Parameters.AddWithValue("@SiteId", item.SiteId);
                            command.Parameters.AddWithValue("@RibbonProviderId", item.RibbonProviderId);
                            command.Parameters.AddWithValue("@RibbonItemId", item.RibbonItemId);
                            command.Parameters.AddWithValue("@RibbonItemLocale", item.RibbonItemLocale);
                            command.Parameters.AddWithValue("@Date", item.Date);
                            command.Parameters.AddWithValue("@ClickCount", item.ClickCount);

                            db.ExecuteNonQuery(ref connection, command, false);
                        }

                        activity.AllClicksByItem.Clear();
                    }
                    finally {
                        if (connection != null && connection.State == ConnectionState.Open) {
                            connection.Close();
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Same pattern as SetClicks. Rows with an empty ScopeKey are not sent but are still
        /// removed by the Clear; ParseActivityData creates scope records only for non-empty keys.
        /// </summary>
        private static void SetClicksByScope(Activity activity) {
            if (activity.AllClicksByScope.Count == 0) {
                return;
            }

            LoggingService.LogMessage(LoggingCategories.AnalyticsJob, String.Format("Saving {0} items to the ClicksByScope table.", activity.AllClicksByScope.Count));

            SPSecurity.RunWithElevatedPrivileges(delegate() {
                WarehouseDatabase db = new WarehouseDatabase();

                using (SqlCommand command = new SqlCommand()) {
                    command.CommandType = CommandType.StoredProcedure;
                    command.CommandText = "SetClicksByScope";

                    SqlConnection connection = db.OpenConnection();

                    try {
                        foreach (ClicksByScope data in activity.AllClicksByScope) {
                            if (!String.IsNullOrEmpty(data.ScopeKey)) {
                                command.Parameters.Clear();
                                command.Parameters.AddWithValue("@WebApplicationId", data.WebApplicationId);
                                command.Parameters.AddWithValue("@SiteId", data.SiteId);
                                command.Parameters.AddWithValue("@RibbonItemLocale", data.RibbonItemLocale);
                                command.Parameters.AddWithValue("@ScopeKey", data.ScopeKey);
                                command.Parameters.AddWithValue("@Date", data.Date);
                                command.Parameters.AddWithValue("@ClickCount", data.ClickCount);

                                db.ExecuteNonQuery(ref connection, command, false);
                            }
                        }

                        activity.AllClicksByScope.Clear();
                    }
                    finally {
                        if (connection != null && connection.State == ConnectionState.Open) {
                            connection.Close();
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Same pattern as SetClicksByScope, keyed by SelectorKey, with the same skipping of empty
        /// keys.
        /// </summary>
        private static void SetClicksBySelector(Activity activity) {
            if (activity.AllClicksBySelector.Count == 0) {
                return;
            }

            LoggingService.LogMessage(LoggingCategories.AnalyticsJob, String.Format("Saving {0} items to the ClicksBySelector table.", activity.AllClicksBySelector.Count));

            SPSecurity.RunWithElevatedPrivileges(delegate() {
                WarehouseDatabase db = new WarehouseDatabase();

                using (SqlCommand command = new SqlCommand()) {
                    command.CommandType = CommandType.StoredProcedure;
                    command.CommandText = "SetClicksBySelector";

                    SqlConnection connection = db.OpenConnection();

                    try {
                        foreach (ClicksBySelector data in activity.AllClicksBySelector) {
                            if (!String.IsNullOrEmpty(data.SelectorKey)) {
                                command.Parameters.Clear();
                                command.Parameters.AddWithValue("@WebApplicationId", data.WebApplicationId);
                                command.Parameters.AddWithValue("@SiteId", data.SiteId);
                                command.Parameters.AddWithValue("@RibbonItemLocale", data.RibbonItemLocale);
                                command.Parameters.AddWithValue("@SelectorKey", data.SelectorKey);
                                command.Parameters.AddWithValue("@Date", data.Date);
                                command.Parameters.AddWithValue("@ClickCount", data.ClickCount);

                                db.ExecuteNonQuery(ref connection, command, false);
                            }
                        }

                        activity.AllClicksBySelector.Clear();
                    }
                    finally {
                        if (connection != null && connection.State == ConnectionState.Open) {
                            connection.Close();
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Same pattern as SetClicks, with the click's Source text added to each row.
        /// </summary>
        private static void SetClicksBySource(Activity activity) {
            if (activity.AllClicksBySource.Count == 0) {
                return;
            }

            LoggingService.LogMessage(LoggingCategories.AnalyticsJob, String.Format("Saving {0} items to the ClicksBySource table.", activity.AllClicksBySource.Count));

            SPSecurity.RunWithElevatedPrivileges(delegate() {
                WarehouseDatabase db = new WarehouseDatabase();

                using (SqlCommand command = new SqlCommand()) {
                    command.CommandType = CommandType.StoredProcedure;
                    command.CommandText = "SetClicksBySource";

                    SqlConnection connection = db.OpenConnection();

                    try {
                        foreach (ClicksBySource data in activity.AllClicksBySource) {
                            command.Parameters.Clear();
                            command.Parameters.AddWithValue("@WebApplicationId", data.WebApplicationId);
                            command.Parameters.AddWithValue("@SiteId", data.SiteId);
                            command.Parameters.AddWithValue("@RibbonItemLocale", data.RibbonItemLocale);
                            command.Parameters.AddWithValue("@Source", data.Source);
                            command.Parameters.AddWithValue("@Date", data.Date);
                            command.Parameters.AddWithValue("@ClickCount", data.ClickCount);

                            db.ExecuteNonQuery(ref connection, command, false);
                        }

                        activity.AllClicksBySource.Clear();
                    }
                    finally {
                        if (connection != null && connection.State == ConnectionState.Open) {
                            connection.Close();
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Same pattern as SetClicks, with the staged user login added to each row.
        /// </summary>
        private static void SetClicksByUser(Activity activity) {
            if (activity.AllClicksByUser.Count == 0) {
                return;
            }

            LoggingService.LogMessage(LoggingCategories.AnalyticsJob, String.Format("Saving {0} items to the ClicksByUser table.", activity.AllClicksByUser.Count));

            SPSecurity.RunWithElevatedPrivileges(delegate() {
                WarehouseDatabase db = new WarehouseDatabase();

                using (SqlCommand command = new SqlCommand()) {
                    command.CommandType = CommandType.StoredProcedure;
                    command.CommandText = "SetClicksByUser";

                    SqlConnection connection = db.OpenConnection();

                    try {
                        foreach (ClicksByUser data in activity.AllClicksByUser) {
                            command.Parameters.Clear();
                            command.Parameters.AddWithValue("@WebApplicationId", data.WebApplicationId);
                            command.Parameters.AddWithValue("@SiteId", data.SiteId);
                            command.Parameters.AddWithValue("@RibbonItemLocale", data.RibbonItemLocale);
                            command.Parameters.AddWithValue("@UserLogin", data.UserLogin);
                            command.Parameters.AddWithValue("@Date", data.Date);
                            command.Parameters.AddWithValue("@ClickCount", data.ClickCount);

                            db.ExecuteNonQuery(ref connection, command, false);
                        }

                        activity.AllClicksByUser.Clear();
                    }
                    finally {
                        if (connection != null && connection.State == ConnectionState.Open) {
                            connection.Close();
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Loads all warehouse providers through GetRibbonProviders, mapping columns by name with
        /// ReadRibbonProviderValues. ProcessActivities matches staged rows against this list to
        /// reuse existing provider ids.
        /// </summary>
        public static List<RibbonProvider> GetRibbonProviders()
        {
            List<RibbonProvider> ribbonProviders = new List<RibbonProvider>();

            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                WarehouseDatabase db = new WarehouseDatabase();

                using (SqlCommand command = new SqlCommand())
                {
                    command.CommandType = CommandType.StoredProcedure;
                    command.CommandText = "GetRibbonProviders";

                    try
                    {
                        using (SqlDataReader reader = db.ExecuteReader(command))
                        {
                            while (reader.Read())
                            {
                                RibbonProvider data = new RibbonProvider();

                                for (int i = 0; i < reader.FieldCount; i++)
                                {
                                    ReadRibbonProviderValues(reader, data, i);
                                }

                                ribbonProviders.Add(data);
                            }
                        }
                    }
                    finally
                    {
                        if (command.Connection != null && command.Connection.State == ConnectionState.Open)
                        {
                            command.Connection.Close();
                        }
                    }
                }
            });

            return ribbonProviders;
        }

        /// <summary>
        /// Loads all warehouse ribbon items. Text columns are HTML-encoded as they are read, and
        /// LastModified is marked UTC so ParseActivityData can compare it with list item times. The
        /// text columns are read with no null check, so each is expected to hold a value.
        /// </summary>
        public static List<RibbonItem> GetRibbonItems() {
            List<RibbonItem> ribbonItems = new List<RibbonItem>();

            SPSecurity.RunWithElevatedPrivileges(delegate() {
                WarehouseDatabase db = new WarehouseDatabase();

                using (SqlCommand command = new SqlCommand()) {
                    command.CommandType = CommandType.StoredProcedure;
                    command.CommandText = "GetRibbonItems";

                    try {
                        using (SqlDataReader reader = db.ExecuteReader(command)) {
                            while (reader.Read()) {
                                RibbonItem data = new RibbonItem();

                                for (int i = 0; i < reader.FieldCount; i++) {
                                    switch (reader.GetName(i)) {
                                        case "RibbonProviderId": data.RibbonProviderId = reader.GetInt32(i); break;
                                        case "RibbonItemId": data.RibbonItemId = reader.GetGuid(i); break;
                                        case "RibbonItemLocale": data.RibbonItemLocale = reader.GetInt32(i); break;
                                        // Callers receive already-encoded text; encoding it again
                                        // would show the entities literally.
                                        case "RibbonItemTitle": data.RibbonItemTitle = HttpUtility.HtmlEncode(reader.GetString(i)); break;
                                        case "RibbonItemGroup": data.RibbonItemGroup = HttpUtility.HtmlEncode(reader.GetString(i)); break;
                                        case "RibbonItemLink": data.RibbonItemLink = HttpUtility.HtmlEncode(reader.GetString(i)); break;
                                        case "RibbonItemDescription": data.RibbonItemDescription = HttpUtility.HtmlEncode(reader.GetString(i)); break;
                                        case "RibbonItemViewer": data.RibbonItemViewer = HttpUtility.HtmlEncode(reader.GetString(i)); break;
                                        case "SPItemId": data.SPItemId = reader.GetInt32(i); break;
                                        case "LastModified": data.LastModified = DateTime.SpecifyKind(reader.GetDateTime(i), DateTimeKind.Utc); break;
                                    }
                                }

                                ribbonItems.Add(data);
                            }
                        }
                    }
                    finally {
                        if (command.Connection != null && command.Connection.State == ConnectionState.Open) {
                            command.Connection.Close();
                        }
                    }
                }
            });

            return ribbonItems;
        }

        /// <summary>
        /// Reads click totals between startDate and endDate. rangeGroupType picks the procedure:
        /// Day uses GetClicks, and Month and Week use the variants with those suffixes. A null or
        /// empty web application or site id, and a locale that is null or zero or less, are sent as
        /// database NULL; any other value is sent as given. Locale 0 and a null locale therefore
        /// send the same parameter.
        /// </summary>
        public static List<Clicks> GetClicks(DateTime startDate, DateTime endDate, Guid? webApplicationId, Guid? siteId, int? locale, RangeGroupType rangeGroupType) {
            List<Clicks> clicks = new List<Clicks>();

            SPSecurity.RunWithElevatedPrivileges(delegate() {
                WarehouseDatabase db = new WarehouseDatabase();

                using (SqlCommand command = new SqlCommand()) {
                    command.CommandType = CommandType.StoredProcedure;
                    if (rangeGroupType == RangeGroupType.Day) {
                        command.CommandText = "GetClicks";
                    }
                    else if (rangeGroupType == RangeGroupType.Month) {
                        command.CommandText = "GetClicksByMonth";
                    }
                    else if (rangeGroupType == RangeGroupType.Week) {
                        command.CommandText = "GetClicksByWeek";
                    }

                    command.Parameters.AddWithValue("@StartDate", startDate);
                    command.Parameters.AddWithValue("@EndDate", endDate);

                    if (!webApplicationId.HasValue || webApplicationId.Value == Guid.Empty) {
                        command.Parameters.AddWithValue("@WebApplicationId", DBNull.Value);
                    }
                    else {
                        command.Parameters.AddWithValue("@WebApplicationId", webApplicationId.Value);
                    }

                    if (!siteId.HasValue || siteId.Value == Guid.Empty) {
                        command.Parameters.AddWithValue("@SiteId", DBNull.Value);
                    }
                    else {
                        command.Parameters.AddWithValue("@SiteId", siteId.Value);
                    }

                    if (!locale.HasValue || locale.Value <= 0) {
                        command.Parameters.AddWithValue("@RibbonItemLocale", DBNull.Value);
                    }
                    else {
                        command.Parameters.AddWithValue("@RibbonItemLocale", locale.Value);
                    }

                    try {
                        using (SqlDataReader reader = db.ExecuteReader(command)) {
                            while (reader.Read()) {
                                Clicks data = new Clicks();

                                for (int i = 0; i < reader.FieldCount; i++) {
                                    switch (reader.GetName(i)) {
                                        case "WebApplicationId": data.WebApplicationId = reader.GetGuid(i); break;
                                        case "SiteId": data.SiteId = reader.GetGuid(i); break;
                                        case "Date": data.Date = DateTime.SpecifyKind(reader.GetDateTime(i), DateTimeKind.Utc); break;
                                        // GetInt64 needs the returned column to be bigint; the
                                        // reader does not convert other integer types.
                                        case "ClickCount": data.ClickCount = reader.GetInt64(i); break;
                                    }
                                }

                                clicks.Add(data);
                            }
                        }
                    }
                    finally {
                        if (command.Connection != null && command.Connection.State == ConnectionState.Open) {
                            command.Connection.Close();
                        }
                    }
                }
            });

            return clicks;
        }

        /// <summary>
        /// Same date, web application, site and locale handling and the same procedure choice as
        /// GetClicks. Browser is HTML-encoded on read, and Version is read as a 16-bit value.
        /// </summary>
        public static List<ClicksByBrowser> GetClicksByBrowser(DateTime startDate, DateTime endDate, Guid? webApplicationId, Guid? siteId, int? locale, RangeGroupType rangeGroupType) {
            List<ClicksByBrowser> clicksByBrowser = new List<ClicksByBrowser>();
            
            SPSecurity.RunWithElevatedPrivileges(delegate() {
                WarehouseDatabase db = new WarehouseDatabase();

                using (SqlCommand command = new SqlCommand()) {
                    command.CommandType = CommandType.StoredProcedure;
                    if (rangeGroupType == RangeGroupType.Day)
                    {
                        command.CommandText = "GetClicksByBrowser";
                    }
                    else if (rangeGroupType == RangeGroupType.Month)
                    {
                        command.CommandText = "GetClicksByBrowserByMonth";
                    }
                    else if (rangeGroupType == RangeGroupType.Week)
                    {
                        command.CommandText = "GetClicksByBrowserByWeek";
                    }

                    command.Parameters.AddWithValue("@StartDate", startDate);
                    command.Parameters.AddWithValue("@EndDate", endDate);

                    if (!webApplicationId.HasValue || webApplicationId.Value == Guid.Empty) {
                        command.Parameters.AddWithValue("@WebApplicationId", DBNull.Value);
                    }
                    else {
                        command.Parameters.AddWithValue("@WebApplicationId", webApplicationId.Value);
                    }

                    if (!siteId.HasValue || siteId.Value == Guid.Empty) {
                        command.Parameters.AddWithValue("@SiteId", DBNull.Value);
                    }
                    else {
                        command.Parameters.AddWithValue("@SiteId", siteId.Value);
                    }

                    if (!locale.HasValue || locale.Value <= 0) {
                        command.Parameters.AddWithValue("@RibbonItemLocale", DBNull.Value);
                    }
                    else {
                        command.Parameters.AddWithValue("@RibbonItemLocale", locale.Value);
                    }

                    try {
                        using (SqlDataReader reader = db.ExecuteReader(command)) {
                            while (reader.Read()) {
                                ClicksByBrowser data = new ClicksByBrowser();

                                for (int i = 0; i < reader.FieldCount; i++) {
                                    switch (reader.GetName(i)) {
                                        case "WebApplicationId": data.WebApplicationId = reader.GetGuid(i); break;
                                        case "SiteId": data.SiteId = reader.GetGuid(i); break;
                                        case "Browser": data.Browser = HttpUtility.HtmlEncode(reader.GetString(i)); break;
                                        case "Version": data.Version = reader.GetInt16(i); break;
                                        case "Date": data.Date = DateTime.SpecifyKind(reader.GetDateTime(i), DateTimeKind.Utc); break;
                                        case "ClickCount": data.ClickCount = reader.GetInt64(i); break;
                                    }
                                }

                                // Label joins the encoded browser name and version with no
                                // separator: a browser "X" with version 9 gives "X9".
                                data.Label = data.Browser + data.Version;

                                clicksByBrowser.Add(data);
                            }
                        }
                    }
                    finally {
                        if (command.Connection != null && command.Connection.State == ConnectionState.Open) {
                            command.Connection.Close();
                        }
                    }
                }
            });

            return clicksByBrowser;
        }

        /// <summary>
        /// Reads content clicks with the same optional filters as GetClicks. There is no range
        /// grouping, so one procedure always serves it. The URL is HTML-encoded on read.
        /// </summary>
        public static List<ClicksByContent> GetClicksByContent(DateTime startDate, DateTime endDate, Guid? webApplicationId, Guid? siteId, int? locale) {
            List<ClicksByContent> clicksByContent = new List<ClicksByContent>();
            
            SPSecurity.RunWithElevatedPrivileges(delegate() {
                WarehouseDatabase db = new WarehouseDatabase();

                using (SqlCommand command = new SqlCommand()) {
                    command.CommandType = CommandType.StoredProcedure;
                    command.CommandText = "GetClicksByContent";

                    command.Parameters.AddWithValue("@StartDate", startDate);
                    command.Parameters.AddWithValue("@EndDate", endDate);

                    if (!webApplicationId.HasValue || webApplicationId.Value == Guid.Empty) {
                        command.Parameters.AddWithValue("@WebApplicationId", DBNull.Value);
                    }
                    else {
                        command.Parameters.AddWithValue("@WebApplicationId", webApplicationId.Value);
                    }

                    if (!siteId.HasValue || siteId.Value == Guid.Empty) {
                        command.Parameters.AddWithValue("@SiteId", DBNull.Value);
                    }
                    else {
                        command.Parameters.AddWithValue("@SiteId", siteId.Value);
                    }

                    if (!locale.HasValue || locale.Value <= 0) {
                        command.Parameters.AddWithValue("@RibbonItemLocale", DBNull.Value);
                    }
                    else {
                        command.Parameters.AddWithValue("@RibbonItemLocale", locale.Value);
                    }

                    try {
                        using (SqlDataReader reader = db.ExecuteReader(command)) {
                            while (reader.Read()) {
                                ClicksByContent data = new ClicksByContent();

                                for (int i = 0; i < reader.FieldCount; i++) {
                                    switch (reader.GetName(i)) {
                                        case "WebApplicationId": data.WebApplicationId = reader.GetGuid(i); break;
                                        case "SiteId": data.SiteId = reader.GetGuid(i); break;
                                        case "WebId": data.WebId = reader.GetGuid(i); break;
                                        case "Url": data.Url = HttpUtility.HtmlEncode(reader.GetString(i)); break;
                                        case "Date": data.Date = DateTime.SpecifyKind(reader.GetDateTime(i), DateTimeKind.Utc); break;
                                        case "ClickCount": data.ClickCount = reader.GetInt64(i); break;
                                    }
                                }

                                clicksByContent.Add(data);
                            }
                        }
                    }
                    finally {
                        if (command.Connection != null && command.Connection.State == ConnectionState.Open) {
                            command.Connection.Close();
                        }
                    }
                }
            });

            return clicksByContent;
        }

        /// <summary>
        /// Reads item clicks and attaches to each row the warehouse ribbon item with the same
        /// provider id, item id and locale. The items come from a separate GetRibbonItems query
        /// made first. A row with no match gets a null RibbonItem. Filters behave as in GetClicks,
        /// with no range grouping.
        /// </summary>
        public static List<ClicksByItem> GetClicksByItem(DateTime startDate, DateTime endDate, Guid? webApplicationId, Guid? siteId, int? locale) {
            List<ClicksByItem> clicksByItem = new List<ClicksByItem>();
            List<RibbonItem> ribbonItems = GetRibbonItems();

            SPSecurity.RunWithElevatedPrivileges(delegate() {
                WarehouseDatabase db = new WarehouseDatabase();

                using (SqlCommand command = new SqlCommand()) {
                    command.CommandType = CommandType.StoredProcedure;
                    command.CommandText = "GetClicksByItem";

                    command.Parameters.AddWithValue("@StartDate", startDate);
                    command.Parameters.AddWithValue("@EndDate", endDate);

                    if (!webApplicationId.HasValue || webApplicationId.Value == Guid.Empty) {
                        command.Parameters.AddWithValue("@WebApplicationId", DBNull.Value);
                    }
                    else {
                        command.Parameters.AddWithValue("@WebApplicationId", webApplicationId.Value);
                    }

                    if (!siteId.HasValue || siteId.Value == Guid.Empty) {
                        command.Parameters.AddWithValue("@SiteId", DBNull.Value);
                    }
                    else {
                        command.Parameters.AddWithValue("@SiteId", siteId.Value);
                    }

                    if (!locale.HasValue || locale.Value <= 0) {
                        command.Parameters.AddWithValue("@RibbonItemLocale", DBNull.Value);
                    }
                    else {
                        command.Parameters.AddWithValue("@RibbonItemLocale", locale.Value);
                    }

                    try {
                        using (SqlDataReader reader = db.ExecuteReader(command)) {
                            while (reader.Read()) {
                                ClicksByItem data = new ClicksByItem();

                                for (int i = 0; i < reader.FieldCount; i++) {
                                    switch (reader.GetName(i)) {
                                        case "WebApplicationId": data.WebApplicationId = reader.GetGuid(i); break;
                                        case "SiteId": data.SiteId = reader.GetGuid(i); break;
                                        case "RibbonProviderId": data.RibbonProviderId = reader.GetInt32(i); break;
                                        case "RibbonItemId": data.RibbonItemId = reader.GetGuid(i); break;
                                        case "RibbonItemLocale": data.RibbonItemLocale = reader.GetInt32(i); break;
                                        case "Date": data.Date = DateTime.SpecifyKind(reader.GetDateTime(i), DateTimeKind.Utc); break;
                                        case "ClickCount": data.ClickCount = reader.GetInt64(i); break;
                                    }
                                }

                                // A linear search over all loaded items for every row. The matched
                                // item's text is already HTML-encoded by GetRibbonItems.
                                data.RibbonItem = ribbonItems.FirstOrDefault(ri => ri.RibbonProviderId == data.RibbonProviderId && ri.RibbonItemId == data.RibbonItemId && ri.RibbonItemLocale == data.RibbonItemLocale);

                                clicksByItem.Add(data);
                            }
                        }
                    }
                    finally {
                        if (command.Connection != null && command.Connection.State == ConnectionState.Open) {
                            command.Connection.Close();
                        }
                    }
                }
            });
            
            return clicksByItem;
        }

        /// <summary>
        /// Same filters and procedure choice as GetClicks, reading scope keys, which are
        /// HTML-encoded on read.
        /// </summary>
        public static List<ClicksByScope> GetClicksByScope(DateTime startDate, DateTime endDate, Guid? webApplicationId, Guid? siteId, int? locale, RangeGroupType rangeGroupType) {
            List<ClicksByScope> clicksByScope = new List<ClicksByScope>();
            
            SPSecurity.RunWithElevatedPrivileges(delegate() {
                WarehouseDatabase db = new WarehouseDatabase();

                using (SqlCommand command = new SqlCommand()) {
                    command.CommandType = CommandType.StoredProcedure;
                    if (rangeGroupType == RangeGroupType.Day)
                    {
                        command.CommandText = "GetClicksByScope";
                    }
                    else if (rangeGroupType == RangeGroupType.Month)
                    {
                        command.CommandText = "GetClicksByScopeByMonth";
                    }
                    else if (rangeGroupType == RangeGroupType.Week)
                    {
                        command.CommandText = "GetClicksByScopeByWeek";
                    }

                    command.Parameters.AddWithValue("@StartDate", startDate);
                    command.Parameters.AddWithValue("@EndDate", endDate);

                    if (!webApplicationId.HasValue || webApplicationId.Value == Guid.Empty) {
                        command.Parameters.AddWithValue("@WebApplicationId", DBNull.Value);
                    }
                    else {
                        command.Parameters.AddWithValue("@WebApplicationId", webApplicationId.Value);
                    }

                    if (!siteId.HasValue || siteId.Value == Guid.Empty) {
                        command.Parameters.AddWithValue("@SiteId", DBNull.Value);
                    }
                    else {
                        command.Parameters.AddWithValue("@SiteId", siteId.Value);
                    }

                    if (!locale.HasValue || locale.Value <= 0) {
                        command.Parameters.AddWithValue("@RibbonItemLocale", DBNull.Value);
                    }
                    else {
                        command.Parameters.AddWithValue("@RibbonItemLocale", locale.Value);
                    }

                    try {
                        using (SqlDataReader reader = db.ExecuteReader(command)) {
                            while (reader.Read()) {
                                ClicksByScope data = new ClicksByScope();

                                for (int i = 0; i < reader.FieldCount; i++) {
                                    switch (reader.GetName(i)) {
                                        case "WebApplicationId": data.WebApplicationId = reader.GetGuid(i); break;
                                        case "SiteId": data.SiteId = reader.GetGuid(i); break;
                                        case "ScopeKey": data.ScopeKey = HttpUtility.HtmlEncode(reader.GetString(i)); break;
                                        case "Date": data.Date = DateTime.SpecifyKind(reader.GetDateTime(i), DateTimeKind.Utc); break;
                                        case "ClickCount": data.ClickCount = reader.GetInt64(i); break;
                                    }
                                }

                                clicksByScope.Add(data);
                            }
                        }
                    }
                    finally {
                        if (command.Connection != null && command.Connection.State == ConnectionState.Open) {
                            command.Connection.Close();
                        }
                    }
                }
            });
            
            return clicksByScope;
        }

        /// <summary>
        /// Same filters and procedure choice as GetClicks, reading selector keys, which are
        /// HTML-encoded on read.
        /// </summary>
        public static List<ClicksBySelector> GetClicksBySelector(DateTime startDate, DateTime endDate, Guid? webApplicationId, Guid? siteId, int? locale, RangeGroupType rangeGroupType) {
            List<ClicksBySelector> clicksBySelector = new List<ClicksBySelector>();
            
            SPSecurity.RunWithElevatedPrivileges(delegate() {
                WarehouseDatabase db = new WarehouseDatabase();

                using (SqlCommand command = new SqlCommand()) {
                    command.CommandType = CommandType.StoredProcedure;
                    if (rangeGroupType == RangeGroupType.Day)
                    {
                        command.CommandText = "GetClicksBySelector";
                    }
                    else if (rangeGroupType == RangeGroupType.Month)
                    {
                        command.CommandText = "GetClicksBySelectorByMonth";
                    }
                    else if (rangeGroupType == RangeGroupType.Week)
                    {
                        command.CommandText = "GetClicksBySelectorByWeek";
                    }

                    command.Parameters.AddWithValue("@StartDate", startDate);
                    command.Parameters.AddWithValue("@EndDate", endDate);

                    if (!webApplicationId.HasValue || webApplicationId.Value == Guid.Empty) {
                        command.Parameters.AddWithValue("@WebApplicationId", DBNull.Value);
                    }
                    else {
                        command.Parameters.AddWithValue("@WebApplicationId", webApplicationId.Value);
                    }

                    if (!siteId.HasValue || siteId.Value == Guid.Empty) {
                        command.Parameters.AddWithValue("@SiteId", DBNull.Value);
                    }
                    else {
                        command.Parameters.AddWithValue("@SiteId", siteId.Value);
                    }

                    if (!locale.HasValue || locale.Value <= 0) {
                        command.Parameters.AddWithValue("@RibbonItemLocale", DBNull.Value);
                    }
                    else {
                        command.Parameters.AddWithValue("@RibbonItemLocale", locale.Value);
                    }

                    try {
                        using (SqlDataReader reader = db.ExecuteReader(command)) {
                            while (reader.Read()) {
                                ClicksBySelector data = new ClicksBySelector();

                                for (int i = 0; i < reader.FieldCount; i++) {
                                    switch (reader.GetName(i)) {
                                        case "WebApplicationId": data.WebApplicationId = reader.GetGuid(i); break;
                                        case "SiteId": data.SiteId = reader.GetGuid(i); break;
                                        case "SelectorKey": data.SelectorKey = HttpUtility.HtmlEncode(reader.GetString(i)); break;
                                        case "Date": data.Date = DateTime.SpecifyKind(reader.GetDateTime(i), DateTimeKind.Utc); break;
                                        case "ClickCount": data.ClickCount = reader.GetInt64(i); break;
                                    }
                                }

                                clicksBySelector.Add(data);
                            }
                        }
                    }
                    finally {
                        if (command.Connection != null && command.Connection.State == ConnectionState.Open) {
                            command.Connection.Close();
                        }
                    }
                }
            });

            return clicksBySelector;
        }

        /// <summary>
        /// Same filters and procedure choice as GetClicks, reading the Source column, which is
        /// HTML-encoded on read.
        /// </summary>
        public static List<ClicksBySource> GetClicksBySource(DateTime startDate, DateTime endDate, Guid? webApplicationId, Guid? siteId, int? locale, RangeGroupType rangeGroupType) {
            List<ClicksBySource> clicksBySource = new List<ClicksBySource>();

            SPSecurity.RunWithElevatedPrivileges(delegate() {
                WarehouseDatabase db = new WarehouseDatabase();

                using (SqlCommand command = new SqlCommand()) {
                    command.CommandType = CommandType.StoredProcedure;
                    if (rangeGroupType == RangeGroupType.Day)
                    {
                        command.CommandText = "GetClicksBySource";
                    }
                    else if (rangeGroupType == RangeGroupType.Month)
                    {
                        command.CommandText = "GetClicksBySourceByMonth";
                    }
                    else if (rangeGroupType == RangeGroupType.Week)
                    {
                        command.CommandText = "GetClicksBySourceByWeek";
                    }

                    command.Parameters.AddWithValue("@StartDate", startDate);
                    command.Parameters.AddWithValue("@EndDate", endDate);

                    if (!webApplicationId.HasValue || webApplicationId.Value == Guid.Empty) {
                        command.Parameters.AddWithValue("@WebApplicationId", DBNull.Value);
                    }
                    else {
                        command.Parameters.AddWithValue("@WebApplicationId", webApplicationId.Value);
                    }

                    if (!siteId.HasValue || siteId.Value == Guid.Empty) {
                        command.Parameters.AddWithValue("@SiteId", DBNull.Value);
                    }
                    else {
                        command.Parameters.AddWithValue("@SiteId", siteId.Value);
                    }

                    if (!locale.HasValue || locale.Value <= 0) {
                        command.Parameters.AddWithValue("@RibbonItemLocale", DBNull.Value);
                    }
                    else {
                        command.Parameters.AddWithValue("@RibbonItemLocale", locale.Value);
                    }

                    try {
                        using (SqlDataReader reader = db.ExecuteReader(command)) {
                            while (reader.Read()) {
                                ClicksBySource data = new ClicksBySource();

                                for (int i = 0; i < reader.FieldCount; i++) {
                                    switch (reader.GetName(i)) {
                                        case "WebApplicationId": data.WebApplicationId = reader.GetGuid(i); break;
                                        case "SiteId": data.SiteId = reader.GetGuid(i); break;
                                        case "Source": data.Source = HttpUtility.HtmlEncode(reader.GetString(i)); break;
                                        case "Date": data.Date = DateTime.SpecifyKind(reader.GetDateTime(i), DateTimeKind.Utc); break;
                                        case "ClickCount": data.ClickCount = reader.GetInt64(i); break;
                                    }
                                }

                                clicksBySource.Add(data);
                            }
                        }
                    }
                    finally {
                        if (command.Connection != null && command.Connection.State == ConnectionState.Open) {
                            command.Connection.Close();
                        }
                    }
                }
            });

            return clicksBySource;
        }

        /// <summary>
        /// Reads clicks per user with the GetClicks filters plus userLogin, which is sent as NULL
        /// when null or empty. Each login is also turned into a readable DecodedUserLogin. Both
        /// strings are HTML-encoded before being returned.
        /// </summary>
        public static List<ClicksByUser> GetClicksByUser(DateTime startDate, DateTime endDate, Guid? webApplicationId, Guid? siteId, int? locale, string userLogin) {
            List<ClicksByUser> clicksByUser = new List<ClicksByUser>();
            
            SPSecurity.RunWithElevatedPrivileges(delegate() {
                WarehouseDatabase db = new WarehouseDatabase();

                using (SqlCommand command = new SqlCommand()) {
                    command.CommandType = CommandType.StoredProcedure;
                    command.CommandText = "GetClicksByUser";

                    command.Parameters.AddWithValue("@StartDate", startDate);
                    command.Parameters.AddWithValue("@EndDate", endDate);

                    if (!webApplicationId.HasValue || webApplicationId.Value == Guid.Empty) {
                        command.Parameters.AddWithValue("@WebApplicationId", DBNull.Value);
                    }
                    else {
                        command.Parameters.AddWithValue("@WebApplicationId", webApplicationId.Value);
                    }

                    if (!siteId.HasValue || siteId.Value == Guid.Empty) {
                        command.Parameters.AddWithValue("@SiteId", DBNull.Value);
                    }
                    else {
                        command.Parameters.AddWithValue("@SiteId", siteId.Value);
                    }

                    if (!locale.HasValue || locale.Value <= 0) {
                        command.Parameters.AddWithValue("@RibbonItemLocale", DBNull.Value);
                    }
                    else {
                        command.Parameters.AddWithValue("@RibbonItemLocale", locale.Value);
                    }

                    if (String.IsNullOrEmpty(userLogin)) {
                        command.Parameters.AddWithValue("@UserLogin", DBNull.Value);
                    }
                    else {
                        command.Parameters.AddWithValue("@UserLogin", userLogin);
                    }

                    // The claim provider manager is fetched once for the whole read. When it is
                    // null, every login goes straight to the text fallback below.
                    SPClaimProviderManager claimProviderManager = SPClaimProviderManager.Local;

                    try {
                        using (SqlDataReader reader = db.ExecuteReader(command)) {
                            while (reader.Read()) {
                                ClicksByUser data = new ClicksByUser();

                                for (int i = 0; i < reader.FieldCount; i++) {
                                    switch (reader.GetName(i)) {
                                        case "WebApplicationId": data.WebApplicationId = reader.GetGuid(i); break;
                                        case "SiteId": data.SiteId = reader.GetGuid(i); break;
                                        case "UserLogin": {
                                            data.UserLogin = reader.GetString(i);

                                            // Encoded claim logins are decoded to their claim
                                            // value, while the literal "Anonymous" written by
                                            // InsertActivity is left as it is. Any decoding
                                            // failure is ignored and left to the fallback.
                                            if (claimProviderManager != null && data.UserLogin != "Anonymous") {
                                                try {
                                                    if (SPClaimProviderManager.IsEncodedClaim(data.UserLogin)) {
                                                        data.DecodedUserLogin = claimProviderManager.DecodeClaim(data.UserLogin).Value;
                                                    }
                                                }
                                                catch {

                                                }
                                            }

                                            // Fallback when decoding produced nothing. Text
                                            // containing '|' keeps the part between the first and
                                            // second '|', so "a|b|c" gives "b" and "a|b" also
                                            // gives "b"; other text is used as is. Encoding comes
                                            // last, so the decoder and the split both see the raw
                                            // login.
                                            if (String.IsNullOrEmpty(data.DecodedUserLogin)) {
                                                if (data.UserLogin.Contains("|")) {
                                                    data.DecodedUserLogin = data.UserLogin.Split('|')[1];
                                                }
                                                else {
                                                    data.DecodedUserLogin = data.UserLogin;
                                                }
                                            }

                                            data.UserLogin = HttpUtility.HtmlEncode(data.UserLogin);
                                            data.DecodedUserLogin = HttpUtility.HtmlEncode(data.DecodedUserLogin);
                                        } break;
                                        case "Date": data.Date = DateTime.SpecifyKind(reader.GetDateTime(i), DateTimeKind.Utc); break;
                                        case "ClickCount": data.ClickCount = reader.GetInt64(i); break;
                                    }
                                }

                                clicksByUser.Add(data);
                            }
                        }
                    }
                    finally {
                        if (command.Connection != null && command.Connection.State == ConnectionState.Open) {
                            command.Connection.Close();
                        }
                    }
                }
            });

            return clicksByUser;
        }

        /// <summary>
        /// Wraps the given User-Agent in a throwaway HttpContext so Request.Browser resolves
        /// capabilities for stored text outside any live request. A new context and request are
        /// created for every staged row that is counted.
        /// </summary>
        private static HttpBrowserCapabilities GetBrowserCapabilities(string userAgent) {
            return new HttpContext(new UserAgentRequest(userAgent)).Request.Browser;
        }
        #endregion
        #region Children Types

        /// <summary>
        /// A request that carries only a User-Agent header, for the browser definitions to read
        /// (the timer job has no request of its own).
        /// </summary>
        private sealed class UserAgentRequest : System.Web.Hosting.SimpleWorkerRequest {
            private readonly string _userAgent;

            /// <summary>
            /// Application virtual path "/", with empty physical path, page and query and no output
            /// writer. The request is only read for its header and never writes a response.
            /// </summary>
            public UserAgentRequest(string userAgent) : base("/", "", "", "", null) {
                _userAgent = userAgent;
            }

            /// <summary>
            /// Answers the User-Agent header with the stored text and reports every other known
            /// header as absent.
            /// </summary>
            public override string GetKnownRequestHeader(int index) {
                return index == HeaderUserAgent ? _userAgent : null;
            }
        }

        #endregion
    }
}
