/*
 * Holds click statistics grouped by dimension and turns the IDs they carry into readable text.
 * Activity keeps one list per kind of count. Each count type derives from ClicksBase, which fills
 * WebApplicationName and SiteUrl lazily through Activity's static lookups and builds a Key from
 * IDs, locale, its own dimension and the UTC day. The lookups share process-wide dictionaries
 * under one lock, query SharePoint with elevated privileges on a miss, and fall back to the ID's
 * text when that fails. ActivityData and AddActivityInputData describe single activity records.
 */
using System;
using System.Runtime.Serialization;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using ZentaRel.RenmeTo.Utilities;
using ZentaRel.RenmeTo.Data.ActivityData;

namespace ZentaRel.RenmeTo.Data {
    public class Activity {
        public List<Clicks> AllClicks { get; set; }
        public List<ClicksByBrowser> AllClicksByBrowser { get; set; }
        public List<ClicksByContent> AllClicksByContent { get; set; }
        public List<ClicksByItem> AllClicksByItem { get; set; }
        public List<ClicksByScope> AllClicksByScope { get; set; }
        public List<ClicksBySelector> AllClicksBySelector { get; set; }
        public List<ClicksBySource> AllClicksBySource { get; set; }
        public List<ClicksByUser> AllClicksByUser { get; set; }
        public List<ActivityData.RibbonItem> AllRibbonItems { get; set; }
        public List<RibbonProvider> AllRibbonProviders { get; set; }

        /// <summary>
        /// Every list starts empty rather than null, so callers can add to any of them at once.
        /// </summary>
        public Activity() {
            this.AllClicks = new List<Clicks>();
            this.AllClicksByBrowser = new List<ClicksByBrowser>();
            this.AllClicksByContent = new List<ClicksByContent>();
            this.AllClicksByItem = new List<ClicksByItem>();
            this.AllClicksByScope = new List<ClicksByScope>();
            this.AllClicksBySelector = new List<ClicksBySelector>();
            this.AllClicksBySource = new List<ClicksBySource>();
            this.AllClicksByUser = new List<ClicksByUser>();
            this.AllRibbonItems = new List<ActivityData.RibbonItem>();
            this.AllRibbonProviders = new List<RibbonProvider>();
        }

        /// <summary>
        /// Process-wide caches that map IDs to display strings, guarded by one lock, since both
        /// share one expiry time; every hit or refresh pushes that time 15 minutes ahead.
        /// </summary>
        private static Dictionary<Guid, string> _webApplicationNames = null;
        private static Dictionary<Guid, string> _siteUrls = null;
        private static object _lock = null;
        private static DateTime _expires = DateTime.MinValue;

        /// <summary>
        /// The static constructor runs before Activity is first used, so the lock and both
        /// dictionaries exist before any lookup. An expiry of MinValue counts every entry as
        /// expired.
        /// </summary>
        static Activity() {
            _lock = new object();
            _expires = DateTime.MinValue;
            _siteUrls = new Dictionary<Guid, string>();
            _webApplicationNames = new Dictionary<Guid, string>();
        }

        /// <summary>
        /// Returns the lowercase URL of the site collection, the GUID text when the site cannot be
        /// opened, or null for an empty GUID. Because the expiry is shared, a lookup here also
        /// keeps cached web application names alive, and the other way round. For example, a site
        /// URL cached at 10:00 is served without a new query until 10:25 if a web application
        /// lookup happens at 10:10.
        /// </summary>
        internal static string GetSiteUrl(Guid siteId) {
            if (siteId == Guid.Empty) {
                return null;
            }

            lock (_lock) {
                // if the dictionary already contains 'siteId' use it and don't query the OM
                if (_siteUrls.ContainsKey(siteId) && _expires >= DateTime.UtcNow) {
                    _expires = DateTime.UtcNow.AddMinutes(15);
                    return _siteUrls[siteId]; 
                } 

                // Using the zone of the current request's site makes the URL follow that request's
                // zone mapping. Outside a request context, such as in PowerShell,
                // SPContext.Current is null and the Default zone applies.
                SPUrlZone zone = SPUrlZone.Default;
                if (SPContext.Current != null && SPContext.Current.Site != null) {
                    zone = SPContext.Current.Site.Zone;
                }

                // The GUID text is the fallback: if every attempt to open the site fails, it is
                // what gets cached and returned.
                string siteUrl = siteId.ToString();
                // Elevation lets the site open even when the current user has no access to it.
                // Every exception is swallowed inside the delegate.
                SPSecurity.RunWithElevatedPrivileges(delegate() {
                    try {
                        using (SPSite site = new SPSite(siteId, zone)) {
                            siteUrl = site.Url.ToLower();
                        }
                    }
                    catch (ArgumentNullException) {
                        // After an ArgumentNullException from the zone-aware constructor, the site
                        // is opened once more without a zone. Any other exception keeps the GUID
                        // text.
                        try {
                            using (SPSite site = new SPSite(siteId)) {
                                siteUrl = site.Url.ToLower();
                            }
                        }
                        catch { }
                    }
                    catch { }
                });

                // An expired entry for the same ID may still be present, so it is overwritten
                // instead of added. Dictionary.Add would throw on the duplicate key.
                if (_siteUrls.ContainsKey(siteId)) {
                    _siteUrls[siteId] = siteUrl;
                }
                else {
                    _siteUrls.Add(siteId, siteUrl);
                }

                _expires = DateTime.UtcNow.AddMinutes(15);
                return _siteUrls[siteId];
            }
        }

        /// <summary>
        /// Same flow as GetSiteUrl, but resolves the web application's Name through the content
        /// service. When the lookup finds nothing or throws, the GUID text is returned and cached.
        /// </summary>
        internal static string GetWebApplicationUrl(Guid webApplicationId) {
            if (webApplicationId == Guid.Empty) {
                return null;
            }

            lock (_lock) {
                // if the dictionary already contains 'webApplicationId' use it and don't query the OM
                if (_webApplicationNames.ContainsKey(webApplicationId) && _expires >= DateTime.UtcNow) {
                    _expires = DateTime.UtcNow.AddMinutes(15);
                    return _webApplicationNames[webApplicationId];
                }

                string webApplicationName = webApplicationId.ToString();
                SPSecurity.RunWithElevatedPrivileges(delegate() {
                    try {
                        SPWebApplication webApp = SPWebService.ContentService.WebApplications[webApplicationId];
                        if (webApp != null) {
                            webApplicationName = webApp.Name;
                        }
                    }
                    catch {}
                });

                if (_webApplicationNames.ContainsKey(webApplicationId)) {
                    _webApplicationNames[webApplicationId] = webApplicationName;
                }
                else {
                    _webApplicationNames.Add(webApplicationId, webApplicationName);
                }

                _expires = DateTime.UtcNow.AddMinutes(15);
                return _webApplicationNames[webApplicationId];
            }
        }
    }

    namespace ActivityData {
        public partial class ActivityData {
            /// <summary>
            /// One raw activity record. The RibbonProvider fields locate a single list item through
            /// web application, site, web and list IDs plus an item ID.
            /// </summary>
            public Guid WebApplicationId { get; set; }

            public Guid SiteId { get; set; }

            public Guid WebId { get; set; }

            public string Url { get; set; }

            public string UserLogin { get; set; }

            public DateTime DateTime { get; set; }

            public string UserAgentString { get; set; }

            public Guid RibbonItemId { get; set; }

            public int RibbonItemLocale { get; set; }

            public string ScopeKey { get; set; }

            public string SelectorKey { get; set; }

            public Guid RibbonProviderWebApplicationId { get; set; }

            public Guid RibbonProviderSiteId { get; set; }

            public Guid RibbonProviderWebId { get; set; }

            public Guid RibbonProviderListId { get; set; }

            public int RibbonProviderItemId { get; set; }

            public string Source { get; set; }
        }

        /// <summary>
        /// Base for every aggregated count: ClickCount totals the clicks for one combination of
        /// IDs, locale and day. Members marked ScriptIgnore are left out of JavaScriptSerializer
        /// output, so serialized counts carry names and URLs in place of the raw IDs.
        /// </summary>
        public abstract class ClicksBase {
            private DateTime _date;
            private string _webAppName = null;
            private string _siteUrl = null;

            [ScriptIgnore]
            public Guid WebApplicationId { get; set; }

            [ScriptIgnore]
            public Guid SiteId { get; set; }

            [ScriptIgnore]
            public int RibbonItemLocale { get; set; }

            public DateTime Date {
                get {
                    return _date;
                }
                set {
                    // if the passed in date is the min date value, set to the min date value in universal time
                    if (value.ToUniversalTime() <= DateTime.MinValue.ToUniversalTime()) {
                        _date = DateTime.MinValue.ToUniversalTime();
                    }
                    else {
                        _date = value.ToUniversalTime();
                    }
                }
            }

            public long ClickCount { get; set; }

            public string WebApplicationName {
                get {
                    try {
                        // The lookup runs while the cached name is null or empty, and a value
                        // assigned through the setter skips it. An empty WebApplicationId yields
                        // null, so such counts repeat the lookup on every read, though it returns
                        // at once.
                        if (string.IsNullOrEmpty(_webAppName)) {
                            _webAppName = Activity.GetWebApplicationUrl(this.WebApplicationId);
                        }
                        return _webAppName;
                    }
                    catch (Exception ex) {
                        // On failure the error is logged and the GUID text is returned without
                        // being stored, so the next read tries again.
                        LoggingService.LogError(LoggingCategories.Analytics, "Unable to retrieve web application URL: " + this.WebApplicationId.ToString(), ex);
                    }
                    return this.WebApplicationId.ToString();
                }
                set {
                    _webAppName = value;
                }
            }

            public string SiteUrl {
                get {
                    try {
                        if (string.IsNullOrEmpty(_siteUrl)) {
                            // Same lazy lookup as WebApplicationName, through Activity.GetSiteUrl.
                            _siteUrl = Activity.GetSiteUrl(this.SiteId);
                        }
                        return _siteUrl;
                    }
                    catch (Exception ex) {
                        LoggingService.LogError(LoggingCategories.Analytics, "Unable to retrieve site URL: " + this.SiteId.ToString(), ex);
                    }
                    return this.SiteId.ToString();
                }
                set {
                    _siteUrl = value;
                }
            }

            [ScriptIgnore]
            public abstract string Key { get; }

            protected ClicksBase() {
                _date = DateTime.MinValue.ToUniversalTime();
            }
        }
        
        public class Clicks : ClicksBase {
            [ScriptIgnore]
            public override string Key {
                get {
                    // Keys join their fields with underscores and end with the UTC day formatted
                    // by the current culture's short date pattern. For example, site GUID g with
                    // locale 1033 gives "g_1033_" followed by that day's short date, so the same
                    // day formats differently under different cultures.
                    return this.SiteId + "_" + this.RibbonItemLocale + "_" + this.Date.ToUniversalTime().ToShortDateString();
                }
            }
        }

        public class ClicksByBrowser : ClicksBase {
            [ScriptIgnore]
            public override string Key {
                get {
                    // Browser and Version both enter the key, so each browser version is counted
                    // separately; Label is not part of the key.
                    return this.SiteId + "_" + this.RibbonItemLocale + "_" + this.Browser + "_" + this.Version + "_" + this.Date.ToUniversalTime().ToShortDateString();
                }
            }
            public string Browser { get; set; }
            public int Version { get; set; }
            public string Label { get; set; }
        }

        public class ClicksByContent : ClicksBase {
            [ScriptIgnore]
            public override string Key {
                get {
                    // This key uses WebId where the other keys use SiteId, so these counts split
                    // by web and URL.
                    return this.WebId + "_" + this.RibbonItemLocale + "_" + this.Url + "_" + this.Date.ToUniversalTime().ToShortDateString();
                }
            }
            public Guid WebId { get; set; }
            public string Url { get; set; }
        }

        public class ClicksByItem : ClicksBase {
            [ScriptIgnore]
            public override string Key {
                get {
                    // RibbonItemId comes before the locale here, unlike the other keys.
                    // RibbonProviderId and RibbonItem are not part of the key.
                    return this.SiteId + "_" + this.RibbonItemId + "_" + this.RibbonItemLocale + "_" + this.Date.ToUniversalTime().ToShortDateString();
                }
            }
            public int RibbonProviderId { get; set; }
            public Guid RibbonItemId { get; set; }
            public RibbonItem RibbonItem { get; set; }
        }

        public class ClicksByScope : ClicksBase {
            [ScriptIgnore]
            public override string Key {
                get {
                    return this.SiteId + "_" + this.RibbonItemLocale + "_" + this.ScopeKey + "_" + this.Date.ToUniversalTime().ToShortDateString();
                }
            }
            public string ScopeKey { get; set; }
        }

        public class ClicksBySelector : ClicksBase {
            [ScriptIgnore]
            public override string Key {
                get {
                    return this.SiteId + "_" + this.RibbonItemLocale + "_" + this.SelectorKey + "_" + this.Date.ToUniversalTime().ToShortDateString();
                }
            }
            public string SelectorKey { get; set; }
        }

        public class ClicksBySource : ClicksBase {
            [ScriptIgnore]
            public override string Key {
                get {
                    return this.SiteId + "_" + this.RibbonItemLocale + "_" + this.Source + "_" + this.Date.ToUniversalTime().ToShortDateString();
                }
            }
            public string Source { get; set; }
        }

        public class ClicksByUser : ClicksBase {
            [ScriptIgnore]
            public override string Key {
                get {
                    return this.SiteId + "_" + this.RibbonItemLocale + "_" + this.UserLogin + "_" + this.Date.ToUniversalTime().ToShortDateString();
                }
            }
            public string UserLogin { get; set; }
            public string DecodedUserLogin { get; set; }
        }

        /// <summary>
        /// Only members marked DataMember take part in DataContractSerializer serialization.
        /// Several names here, such as UniqueId, Locale, Scope and Selector, differ from the
        /// ActivityData property names.
        /// </summary>
        [DataContract]
        public class AddActivityInputData {
            [DataMember]
            public string UserAgent { get; set; }
            [DataMember]
            public string Url { get; set; }
            [DataMember]
            public Guid RibbonProviderWebApplicationId { get; set; }
            [DataMember]
            public Guid RibbonProviderSiteId { get; set; }
            [DataMember]
            public Guid RibbonProviderWebId { get; set; }
            [DataMember]
            public Guid RibbonProviderListId { get; set; }
            [DataMember]
            public int RibbonProviderItemId { get; set; }
            [DataMember]
            public Guid UniqueId { get; set; }
            [DataMember]
            public int Locale { get; set; }
            [DataMember]
            public string Scope { get; set; }
            [DataMember]
            public string Selector { get; set; }
            [DataMember]
            public string Source { get; set; }
        }
    }
}
