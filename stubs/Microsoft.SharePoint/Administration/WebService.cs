// Stand-in for SharePoint's web services and web applications (Microsoft.SharePoint.Administration,
// called members only); not Microsoft's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.SharePoint.Administration
{
    public enum SPUrlZone { Default = 0, Intranet, Internet, Custom, Extranet }

    public class SPWebService : SPService
    {
        internal readonly List<SPWebApplication> webApplications = new List<SPWebApplication>();
        SPFeatureCollection features;

        internal SPWebService(string name) { Name = name; }

        public static SPWebService ContentService => SPFarm.Local?.services.OfType<SPWebService>().FirstOrDefault(s => s.Name == "");
        public static SPWebService AdministrationService => SPFarm.Local?.services.OfType<SPWebService>().FirstOrDefault(s => s.Name != "");

        public SPWebApplicationCollection WebApplications => new SPWebApplicationCollection(webApplications);
        public SPFeatureCollection Features => features ?? (features = new SPFeatureCollection(this));
        public SPApplicationPoolCollection ApplicationPools { get; } = new SPApplicationPoolCollection();

        public static SPFeatureQueryResultCollection QueryFeaturesInAllWebServices(Guid featureId, bool needsUpgrade) =>
            new SPFeatureQueryResultCollection(new SPWebServiceCollection(SPFarm.Local)
                .SelectMany(s => s.webApplications).SelectMany(w => w.QueryFeatures(featureId, needsUpgrade)).ToList());
    }

    public class SPWebServiceCollection : IEnumerable<SPWebService>
    {
        readonly SPFarm farm;
        public SPWebServiceCollection(SPFarm farm) { this.farm = farm; }
        public IEnumerator<SPWebService> GetEnumerator() => farm.services.OfType<SPWebService>().ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class SPWebApplication : SPPersistedObject
    {
        internal const string OwnerLogin = @"i:0#.w|renmeto\owner";
        readonly Uri url;
        SPSiteCollection sites;
        SPFeatureCollection features;

        internal SPWebApplication(SPWebService service, Uri url) : base("SharePoint - " + url.Port, service) { this.url = url; }

        public SPWebService WebService => (SPWebService)Parent;
        public virtual bool IsAdministrationWebApplication => false;
        public SPSiteCollection Sites => sites ?? (sites = new SPSiteCollection(this));
        public SPFeatureCollection Features => features ?? (features = new SPFeatureCollection(this));
        /// <summary>
        /// The zone is ignored: every zone gives the URL the application was made with, where
        /// SharePoint answers from the zone's alternate access mapping.
        /// </summary>
        public Uri GetResponseUri(SPUrlZone zone) => url;

        public static SPWebApplication Lookup(Uri requestUri) =>
            new SPWebServiceCollection(SPFarm.Local).SelectMany(s => s.webApplications)
                .FirstOrDefault(w => Uri.Compare(w.url, requestUri, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0);

        /// <summary>
        /// needsUpgrade is ignored, so true gives the same features as false; SharePoint then
        /// returns only those whose version needs upgrading.
        /// </summary>
        public SPFeatureQueryResultCollection QueryFeatures(Guid featureId, bool needsUpgrade) =>
            new SPFeatureQueryResultCollection(Sites.Select(s => s.Features[featureId]).Where(f => f != null).ToList());
    }

    public class SPAdministrationWebApplication : SPWebApplication
    {
        internal SPAdministrationWebApplication(SPWebService service, Uri url) : base(service, url) { }
        public static SPAdministrationWebApplication Local => SPWebService.AdministrationService?.webApplications.OfType<SPAdministrationWebApplication>().FirstOrDefault();
        public override bool IsAdministrationWebApplication => true;
    }

    public class SPWebApplicationCollection : IEnumerable<SPWebApplication>
    {
        readonly List<SPWebApplication> items;
        internal SPWebApplicationCollection(List<SPWebApplication> items) { this.items = items; }
        public int Count => items.Count;
        public SPWebApplication this[Guid id] => items.FirstOrDefault(w => w.Id == id);
        public IEnumerator<SPWebApplication> GetEnumerator() => items.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class SPApplicationPool : SPPersistedObject
    {
        public string Username { get; set; }
    }

    public class SPApplicationPoolCollection : IEnumerable<SPApplicationPool>
    {
        /// <summary>
        /// Always this one fixed pool, whatever the farm holds, where SharePoint lists the
        /// application pools configured for the service.
        /// </summary>
        readonly List<SPApplicationPool> items = new List<SPApplicationPool> { new SPApplicationPool { Name = "SharePoint Web Services Default", Username = @"RENMETO\sp-apppool" } };
        public IEnumerator<SPApplicationPool> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
