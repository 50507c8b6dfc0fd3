// Stand-in for SharePoint's Microsoft.SharePoint.Administration farm objects (called members only);
// not Microsoft's code. The farm lives in memory: persisted objects are live objects kept in their parents.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Microsoft.SharePoint.Administration
{
    public enum SPObjectStatus { Online = 0, Disabled, Offline, Unprovisioning, Provisioning, Upgrading }

    public class SPPersistedObject
    {
        public SPPersistedObject() { Id = Guid.NewGuid(); }
        protected SPPersistedObject(string name, SPPersistedObject parent) : this() { Name = name; Parent = parent; }

        public Guid Id { get; internal set; }
        public string Name { get; set; }
        public SPPersistedObject Parent { get; internal set; }
        public Hashtable Properties { get; } = new Hashtable();
        public SPObjectStatus Status { get; set; }
        public virtual string TypeName => GetType().FullName;
        public SPFarm Farm => SPFarm.Local;

        // Live objects need no saving; registrable kinds override Update/Delete to join or leave their parent.
        public virtual void Update() { }
        public virtual void Delete() { }
        public virtual void Provision() { Status = SPObjectStatus.Online; }
        public virtual void Unprovision() { Status = SPObjectStatus.Disabled; }
    }

    public class SPFarm : SPPersistedObject
    {
        static SPFarm local;
        /// <summary>
        /// Local can be set here, and stays null until Create or a caller sets it, whereas in
        /// SharePoint it is read-only and gives the farm this server is joined to.
        /// </summary>
        public static SPFarm Local { get { return local; } set { local = value; } }

        internal readonly List<SPService> services = new List<SPService>();
        SPFeatureDefinitionCollection featureDefinitions;

        /// <summary>Stand-in only: the folder playing the hive root (TEMPLATE/, ISAPI/, Resources/).</summary>
        public string HiveRoot { get; private set; }

        /// <summary>
        /// Stand-in only: an empty farm (content web service without web applications, administration web
        /// service with Central Administration, timer service, one online server), made the local farm.
        /// </summary>
        public static SPFarm Create(string hiveRoot, string centralAdministrationUrl = "http://localhost:2016/")
        {
            var farm = new SPFarm { Name = "SharePoint_Config", HiveRoot = hiveRoot };
            Local = farm;
            farm.services.Add(new SPWebService("") { Parent = farm });
            var admin = new SPWebService("WSS_Administration") { Parent = farm };
            farm.services.Add(admin);
            admin.webApplications.Add(new SPAdministrationWebApplication(admin, new Uri(centralAdministrationUrl)));
            farm.services.Add(new SPTimerService { Parent = farm });
            farm.Servers.Add(new SPServer(Environment.MachineName) { Role = SPServerRole.SingleServerFarm, Parent = farm });
            return farm;
        }

        /// <summary>Stand-in only: a site collection at <paramref name="url"/>, in the web application of its authority.</summary>
        public SPSite CreateSite(string url)
        {
            var uri = new Uri(url);
            var authority = new Uri(uri.GetLeftPart(UriPartial.Authority) + "/");
            var content = SPWebService.ContentService;
            var webApp = content.WebApplications.FirstOrDefault(w => w.GetResponseUri(SPUrlZone.Default) == authority);
            if (webApp == null)
            {
                webApp = new SPWebApplication(content, authority);
                content.webApplications.Add(webApp);
            }
            return webApp.Sites.Add(url, SPWebApplication.OwnerLogin, null);
        }

        public SPFeatureDefinitionCollection FeatureDefinitions => featureDefinitions ?? (featureDefinitions = new SPFeatureDefinitionCollection(this));
        /// <summary>
        /// A fixed build number in this stub, unlike SharePoint, which reports the build actually
        /// installed on the farm.
        /// </summary>
        public Version BuildVersion { get; } = new Version(16, 0, 4327, 1000);
        /// <summary>
        /// Always empty here, whereas SharePoint lists the GUIDs of the products installed in the
        /// farm.
        /// </summary>
        public IEnumerable<Guid> Products { get; } = new List<Guid>();
        public SPServerCollection Servers { get; } = new SPServerCollection();
        public SPServiceCollection Services => new SPServiceCollection(services);
        public SPSolutionCollection Solutions { get; } = new SPSolutionCollection();
        public SPTimerService TimerService => services.OfType<SPTimerService>().FirstOrDefault();
    }

    public class SPService : SPPersistedObject
    {
        public SPService() { }
        public SPService(string name, SPFarm farm) : base(name, farm) { }
        public SPJobDefinitionCollection JobDefinitions { get; } = new SPJobDefinitionCollection();

        public override void Update()
        {
            var farm = SPFarm.Local;
            if (farm != null && !farm.services.Contains(this)) { Parent = farm; farm.services.Add(this); }
        }

        public override void Delete() { SPFarm.Local?.services.Remove(this); }
    }

    public class SPServiceCollection : IEnumerable<SPService>
    {
        readonly List<SPService> items;
        internal SPServiceCollection(List<SPService> items) { this.items = items; }
        public T GetValue<T>() where T : SPService => items.OfType<T>().FirstOrDefault();
        public IEnumerator<SPService> GetEnumerator() => items.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public enum SPServerRole { Invalid = 0, WebFrontEnd, Application, SingleServer, DistributedCache, Search, Custom, SingleServerFarm }

    public class SPServer : SPPersistedObject
    {
        public SPServer(string name) { Name = name; }
        public SPServerRole Role { get; set; }
        public string Address => Name;
    }

    public class SPServerCollection : Collection<SPServer> { }

    public class SPSolution : SPPersistedObject
    {
        public Guid SolutionId { get; internal set; }
        public bool Deployed { get; internal set; }
        // Deployed to every web application of the farm, as Install-SPSolution -AllWebApplications does.
        public Collection<SPWebApplication> DeployedWebApplications =>
            new Collection<SPWebApplication>(Deployed ? SPWebService.ContentService.WebApplications.ToList() : new List<SPWebApplication>());
    }

    public class SPSolutionCollection : IEnumerable<SPSolution>
    {
        readonly List<SPSolution> items = new List<SPSolution>();

        /// <summary>Stand-in only: adds and deploys a solution package by name.</summary>
        public SPSolution Add(string name, Guid solutionId)
        {
            var solution = new SPSolution { Name = name, SolutionId = solutionId, Deployed = true };
            items.Add(solution);
            return solution;
        }

        public IEnumerator<SPSolution> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
