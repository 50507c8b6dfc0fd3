// Stand-in for SharePoint's Microsoft.SharePoint context, security, users, groups, languages and
// permissions (called members only); not Microsoft's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web;

namespace Microsoft.SharePoint
{
    public class SPException : Exception
    {
        public SPException() { }
        public SPException(string message) : base(message) { }
        public SPException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class SPContext
    {
        const string ItemsKey = "Microsoft.SharePoint.SPContext";
        static SPContext current;

        SPContext(SPWeb web) { Web = web; }

        // Stand-in setter: kept in HttpContext.Current.Items during a request, else in a static field.
        public static SPContext Current
        {
            get { return HttpContext.Current != null ? HttpContext.Current.Items[ItemsKey] as SPContext : current; }
            set { if (HttpContext.Current != null) HttpContext.Current.Items[ItemsKey] = value; else current = value; }
        }

        public static SPContext GetContext(SPWeb web) => new SPContext(web);

        public SPWeb Web { get; }
        public SPSite Site => Web.Site;
        public SPList List { get; set; }                          // setter: stand-in only
        public SPContextPageInfo ContextPageInfo { get; set; }    // setter: stand-in only
        public SPViewContext ViewContext { get; set; }            // setter: stand-in only
    }

    public class SPContextPageInfo { }

    public class SPViewContext
    {
        public SPView View { get; set; }                          // setter: stand-in only
    }

    public class SPView { }

    public static class SPSecurity
    {
        public delegate void CodeToRunElevated();

        // The stand-in's one user already holds every right: the code just runs.
        public static void RunWithElevatedPrivileges(CodeToRunElevated secureCode) => secureCode();
    }

    public sealed class SPServiceContext
    {
        SPServiceContext() { }
        /// <summary>
        /// The site is ignored and each call gives a new, empty context, where SharePoint ties it
        /// to the site's service application proxies.
        /// </summary>
        public static SPServiceContext GetContext(SPSite site) => new SPServiceContext();
    }

    // The full SharePoint set: names are parsed from the product's data.
    [Flags]
    public enum SPBasePermissions : ulong
    {
        EmptyMask = 0x0, ViewListItems = 0x1, AddListItems = 0x2, EditListItems = 0x4, DeleteListItems = 0x8,
        ApproveItems = 0x10, OpenItems = 0x20, ViewVersions = 0x40, DeleteVersions = 0x80, CancelCheckout = 0x100,
        ManagePersonalViews = 0x200, ManageLists = 0x800, ViewFormPages = 0x1000, AnonymousSearchAccessList = 0x2000,
        Open = 0x10000, ViewPages = 0x20000, AddAndCustomizePages = 0x40000, ApplyThemeAndBorder = 0x80000,
        ApplyStyleSheets = 0x100000, ViewUsageData = 0x200000, CreateSSCSite = 0x400000, ManageSubwebs = 0x800000,
        CreateGroups = 0x1000000, ManagePermissions = 0x2000000, BrowseDirectories = 0x4000000, BrowseUserInfo = 0x8000000,
        AddDelPrivateWebParts = 0x10000000, UpdatePersonalWebParts = 0x20000000, ManageWeb = 0x40000000,
        AnonymousSearchAccessWebLists = 0x80000000, UseClientIntegration = 0x1000000000, UseRemoteAPIs = 0x2000000000,
        ManageAlerts = 0x4000000000, CreateAlerts = 0x8000000000, EditMyUserInfo = 0x10000000000,
        EnumeratePermissions = 0x4000000000000000, FullMask = 0x7FFFFFFFFFFFFFFF
    }

    public class SPPrincipal
    {
        internal SPPrincipal(int id, string loginName, string name) { ID = id; LoginName = loginName; Name = name; }
        public int ID { get; }
        public string LoginName { get; }
        public string Name { get; }
    }

    public class SPUser : SPPrincipal
    {
        internal SPUser(int id, string loginName, string name, bool isSiteAdmin) : base(id, loginName, name) { IsSiteAdmin = isSiteAdmin; }
        public bool IsSiteAdmin { get; }
    }

    public class SPGroup : SPPrincipal
    {
        /// <summary>
        /// One counter for the whole process, starting at 3, so ids run on across sites; SharePoint
        /// numbers principals per site collection.
        /// </summary>
        static int nextId = 3;
        internal SPGroup(string name) : base(nextId++, name, name) { }
        public SPUserCollection Users { get; } = new SPUserCollection();
        public void AddUser(string loginName, string email, string name, string notes) => Users.Add(loginName, email, name, notes);
    }

    public class SPUserCollection : IEnumerable
    {
        static int nextId = 1000;
        readonly List<SPUser> users = new List<SPUser>();
        internal SPUserCollection() { }

        public int Count => users.Count;

        /// <summary>
        /// Email and notes are dropped, where SharePoint stores them on the user.
        /// </summary>
        public void Add(string loginName, string email, string name, string notes)
        {
            if (!users.Any(u => u.LoginName.Equals(loginName, StringComparison.OrdinalIgnoreCase)))
                users.Add(loginName.Equals(RootHooks.Owner.LoginName, StringComparison.OrdinalIgnoreCase) ? RootHooks.Owner
                    : new SPUser(nextId++, loginName, string.IsNullOrEmpty(name) ? loginName : name, false));
        }

        public IEnumerator GetEnumerator() => users.GetEnumerator();
    }

    public sealed class SPUserToken
    {
        internal SPUserToken() { }
    }

    public class SPRegionalSettings
    {
        internal SPRegionalSettings(uint localeId) { LocaleId = localeId; }
        public uint LocaleId { get; }
    }

    public class SPLanguage
    {
        internal SPLanguage(int lcid) { LCID = lcid; }
        public int LCID { get; }
        public string DisplayName => CultureInfo.GetCultureInfo(LCID).DisplayName;
    }

    public class SPLanguageCollection : IEnumerable
    {
        readonly List<SPLanguage> languages;
        internal SPLanguageCollection(IEnumerable<SPLanguage> languages) { this.languages = languages.ToList(); }
        public int Count => languages.Count;
        public IEnumerator GetEnumerator() => languages.GetEnumerator();
    }

    public sealed class SPLanguageSettings
    {
        SPLanguageSettings() { }

        // The stand-in farm: English plus one language pack (German).
        public static SPLanguageCollection GetGlobalInstalledLanguages(int compatibilityLevel) =>
            new SPLanguageCollection(new[] { new SPLanguage(1033), new SPLanguage(1031) });
    }
}
