// Stand-in for SharePoint's Microsoft.SharePoint SPSite / SPWeb / SPPropertyBag and
// Microsoft.SharePoint.Administration.SPSiteCollection (called members only); not Microsoft's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    public class SPSite : IDisposable
    {
        internal readonly SiteState State;
        SPWeb rootWeb;
        SPFeatureCollection features;

        public SPSite(string requestUrl)
        {
            // A server-relative URL is taken within the current context's site (Mono would read it as a file URI).
            var uri = !requestUrl.StartsWith("/") ? new Uri(requestUrl)
                : new Uri(new Uri(SPContext.Current?.Site?.Url ?? throw new UriFormatException("Invalid URI: " + requestUrl)), requestUrl);
            State = RootHooks.FindSite(uri);
            UserToken = new SPUserToken();
        }

        public SPSite(Guid id) : this(id, SPUrlZone.Default) { }
        public SPSite(Guid id, SPUrlZone zone) : this(id, zone, new SPUserToken()) { }

        /// <summary>
        /// userToken is stored but never changes CurrentUser or Owner, unlike SharePoint, which
        /// opens the site as the token's user.
        /// </summary>
        public SPSite(Guid id, SPUrlZone zone, SPUserToken userToken)
        {
            State = RootHooks.FindSite(id);
            Zone = zone;
            UserToken = userToken;
        }

        internal SPSite(SiteState state) { State = state; UserToken = new SPUserToken(); }

        public Guid ID => State.Id;
        public SPUrlZone Zone { get; }
        public SPUserToken UserToken { get; }
        public SPWebApplication WebApplication => State.WebApp;
        public string ServerRelativeUrl => State.ServerRelativeUrl;
        public string Url => BaseUrl + (ServerRelativeUrl == "/" ? "" : ServerRelativeUrl);
        public SPUser Owner => RootHooks.Owner;
        public SPWeb RootWeb => rootWeb ?? (rootWeb = new SPWeb(State.RootWeb, this));
        public SPFeatureCollection Features => features ?? (features = new SPFeatureCollection(this));

        internal string BaseUrl => (WebApplication.GetResponseUri(Zone) ?? WebApplication.GetResponseUri(SPUrlZone.Default)).GetLeftPart(UriPartial.Authority);

        public static bool Exists(Uri url) => RootHooks.FindSite(url, false) != null;

        public string MakeFullUrl(string strUrl)
        {
            if (strUrl.Contains("://")) return strUrl;
            return BaseUrl + (strUrl.StartsWith("/") ? "" : "/") + strUrl;
        }

        // Only root webs exist in the stand-in.
        public SPWeb OpenWeb() => new SPWeb(State.RootWeb, this);

        public SPWeb OpenWeb(Guid gWebId)
        {
            if (gWebId != State.RootWeb.Id) throw new FileNotFoundException("The web with the id " + gWebId + " could not be found.");
            return OpenWeb();
        }

        /// <summary>
        /// Dispose does nothing here, as in SPWeb below, unlike SharePoint, which releases the
        /// object's resources.
        /// </summary>
        public void Dispose() { }
    }

    public class SPWeb : IDisposable
    {
        internal readonly WebState State;
        Hashtable allOriginal;
        Hashtable allProperties;
        SPPropertyBag properties;

        internal SPWeb(WebState state, SPSite site) { State = state; Site = site; }

        public SPSite Site { get; }
        public Guid ID => State.Id;
        public string Name => State.Name;
        public string Title => State.Title;
        public string ServerRelativeUrl => State.ServerRelativeUrl;
        public string Url => Site.BaseUrl + (ServerRelativeUrl == "/" ? "" : ServerRelativeUrl);
        /// <summary>
        /// WebTemplate, MasterUrl, Locale, Language, RegionalSettings and EnableMinimalDownload are
        /// fixed values here, not read from the web as in SharePoint.
        /// </summary>
        public string WebTemplate => "STS";
        public string MasterUrl => RootHooks.Join(ServerRelativeUrl, "_catalogs/masterpage/seattle.master");
        public CultureInfo Locale => CultureInfo.GetCultureInfo(1033);
        public uint Language => 1033;
        public SPRegionalSettings RegionalSettings => new SPRegionalSettings(1033);
        /// <summary>
        /// No update checks this flag here, unlike SharePoint, which rejects some updates made
        /// during GET requests while it is false.
        /// </summary>
        public bool AllowUnsafeUpdates { get; set; }
        public bool EnableMinimalDownload => false;
        public SPUser CurrentUser => RootHooks.Owner;
        public SPGroup AssociatedVisitorGroup => State.VisitorGroup;
        public SPListCollection Lists => new SPListCollection(this);

        // Copies of the shared bags: AllProperties is saved by Update(), Properties by Properties.Update().
        public Hashtable AllProperties
        {
            get
            {
                if (allProperties == null) { allOriginal = new Hashtable(State.AllProperties); allProperties = new Hashtable(allOriginal); }
                return allProperties;
            }
        }

        public SPPropertyBag Properties => properties ?? (properties = new SPPropertyBag(State.Properties));

        public void Update()
        {
            if (allProperties == null) return;
            RootHooks.Save(State.AllProperties, allOriginal, allProperties);
            allOriginal = new Hashtable(allProperties);
        }

        public bool DoesUserHavePermissions(SPBasePermissions permissionMask) => true;   // the one user holds every right

        /// <summary>
        /// Only a visitors group is made and both logins are ignored, unlike SharePoint, which also
        /// creates owners and members groups and adds the given users.
        /// </summary>
        public void CreateDefaultAssociatedGroups(string userLogin, string userLogin2, string groupNameSeed)
        {
            if (State.VisitorGroup == null)
                State.VisitorGroup = new SPGroup((string.IsNullOrEmpty(groupNameSeed) ? State.Title : groupNameSeed) + " Visitors");
        }

        public SPList GetList(string strUrl)
        {
            var list = FindList(strUrl, out _);
            if (list == null) throw new FileNotFoundException("The list " + strUrl + " does not exist in the web " + Url + ".");
            return SPList.Wrap(list, this);
        }

        public SPFolder GetFolder(string strUrl)
        {
            var list = FindList(strUrl, out string path);
            return new SPFolder(this, list, list == null ? WebRelative(strUrl) : path);
        }

        public SPFile GetFile(string strUrl)
        {
            var list = FindList(strUrl, out string path);
            return new SPFile(list, list == null ? WebRelative(strUrl) : path);
        }

        // A URL (absolute, server-relative or web-relative) as a web-relative path; null when outside this web.
        internal string WebRelative(string url)
        {
            if (url.Contains("://") || url.StartsWith("/"))
            {
                url = RootHooks.ServerRelative(url);
                if (!RootHooks.IsUnder(url, ServerRelativeUrl)) return null;
                url = url.Substring(ServerRelativeUrl.TrimEnd('/').Length);
            }
            return url.Trim('/');
        }

        // The list holding a URL, and the URL's path relative to that list's root folder.
        internal ListState FindList(string url, out string path)
        {
            path = null;
            string rel = WebRelative(url);
            if (rel == null) return null;
            var list = State.Lists.Where(l => rel.Equals(l.Url, StringComparison.OrdinalIgnoreCase) || rel.StartsWith(l.Url + "/", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(l => l.Url.Length).FirstOrDefault();
            if (list != null) path = rel.Substring(list.Url.Length).Trim('/');
            return list;
        }

        public void Dispose() { }
    }

    // Keys are case-insensitive (StringDictionary lower-cases them); changes are saved by Update().
    public class SPPropertyBag : StringDictionary
    {
        readonly Hashtable store;
        Hashtable original;

        internal SPPropertyBag(Hashtable store)
        {
            this.store = store;
            foreach (DictionaryEntry e in store) base.Add((string)e.Key, (string)e.Value);
            original = Snapshot();
        }

        Hashtable Snapshot()
        {
            var copy = new Hashtable();
            foreach (DictionaryEntry e in this) copy[e.Key] = e.Value;
            return copy;
        }

        public void Update()
        {
            var now = Snapshot();
            RootHooks.Save(store, original, now);
            original = now;
        }
    }
}

namespace Microsoft.SharePoint.Administration
{
    public class SPSiteCollection : IEnumerable<SPSite>
    {
        readonly SPWebApplication webApp;
        internal readonly List<SiteState> States = new List<SiteState>();

        internal SPSiteCollection(SPWebApplication webApp) { this.webApp = webApp; }

        public int Count => States.Count;

        public SPSite this[string url] =>
            new SPSite(RootHooks.FindSite(new Uri(webApp.GetResponseUri(SPUrlZone.Default), RootHooks.ServerRelative(url))));

        // Creates the site collection with its root web (owned by the stand-in's one user) and the Web Part Gallery.
        public SPSite Add(string siteUrl, string ownerLogin, string ownerEmail)
        {
            string path = RootHooks.ServerRelative(siteUrl);
            if (States.Any(s => s.ServerRelativeUrl.Equals(path, StringComparison.OrdinalIgnoreCase)))
                throw new SPException("Another site already exists at " + siteUrl + ". Delete this site before attempting to create a new site with the same URL.");
            var site = new SiteState { WebApp = webApp, ServerRelativeUrl = path };
            string name = path == "/" ? "" : RootHooks.Leaf(path);
            site.RootWeb = new WebState { Site = site, ServerRelativeUrl = path, Name = "", Title = name == "" ? "Home" : name };
            SPListCollection.Create(site.RootWeb, "Web Part Gallery", "_catalogs/wp", SPListTemplateType.WebPartCatalog);
            States.Add(site);
            return new SPSite(site);
        }

        public IEnumerator<SPSite> GetEnumerator() => States.ToList().Select(s => new SPSite(s)).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
