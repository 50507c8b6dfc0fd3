// Stand-ins for SharePoint's own Management Shell cmdlets that the start uses (New-SPSite, Enable-SPFeature,
// Disable-SPFeature, Start-SPTimerJob, and Get-SPFarm, Get-SPWeb, Get-SPFeature, Get-SPTimerJob to look at
// the farm), reduced to the parameters used here; not Microsoft's code.
using System;
using System.Collections;
using System.Linq;
using System.Management.Automation;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.PowerShell;

namespace RenmeTo.Example
{
    [Cmdlet("New", "SPSite"), SPCmdlet(RequireLocalFarmExist = true)]
    public class NewSPSiteCmdlet : SPCmdlet
    {
        [Parameter(Mandatory = true, Position = 0)]
        public string Url { get; set; }

        protected override void InternalProcessRecord() => WriteObject(SPFarm.Local.CreateSite(Url).Url);
    }

    // Enable-SPFeature and Disable-SPFeature: the feature by id or name (its folder), at the farm or the site named by -Url.
    public abstract class FeatureCmdlet : SPCmdlet
    {
        [Parameter(Mandatory = true, Position = 0)]
        public string Identity { get; set; }

        [Parameter]
        public string Url { get; set; }

        [Parameter]
        public SwitchParameter Force { get; set; }

        protected abstract void Apply(SPFeatureCollection features, Guid featureId);

        protected override void InternalProcessRecord()
        {
            var definitions = SPFarm.Local.FeatureDefinitions;
            var definition = (Guid.TryParse(Identity, out Guid id) ? definitions[id] : definitions[Identity])
                ?? throw new SPCmdletException("Failed to find the feature definition '" + Identity + "' in " + SPFarm.Local.HiveRoot + "/TEMPLATE/FEATURES.");
            Apply(FeaturesAt(definition), definition.Id);
        }

        // Farm features live on the administration web service; the others at the site collection named by Url.
        private SPFeatureCollection FeaturesAt(SPFeatureDefinition definition)
        {
            if (definition.Scope == SPFeatureScope.Farm)
            {
                return SPWebService.AdministrationService.Features;
            }
            if (string.IsNullOrEmpty(Url))
            {
                throw new SPCmdletException("The Feature is not a Farm Level Feature and is not found in a Site level defined by the Url " + Url + ".");
            }
            var site = new SPSite(Url);
            switch (definition.Scope)
            {
                case SPFeatureScope.WebApplication: return site.WebApplication.Features;
                case SPFeatureScope.Site: return site.Features;
                default: throw new SPCmdletException("Features of scope " + definition.Scope + " are not activated by this shell.");
            }
        }
    }

    [Cmdlet("Enable", "SPFeature"), SPCmdlet(RequireLocalFarmExist = true)]
    public class EnableSPFeatureCmdlet : FeatureCmdlet
    {
        protected override void Apply(SPFeatureCollection features, Guid featureId) => features.Add(featureId, Force);
    }

    [Cmdlet("Disable", "SPFeature"), SPCmdlet(RequireLocalFarmExist = true)]
    public class DisableSPFeatureCmdlet : FeatureCmdlet
    {
        protected override void Apply(SPFeatureCollection features, Guid featureId) => features.Remove(featureId, Force);
    }

    [Cmdlet("Start", "SPTimerJob"), SPCmdlet(RequireLocalFarmExist = true)]
    public class StartSPTimerJobCmdlet : SPCmdlet
    {
        [Parameter(Mandatory = true, Position = 0)]
        public string Identity { get; set; }

        // Runs the job at once, in this process (the stand-in has no timer service process). With -Verbose, the
        // traces it writes to the diagnostics log (ULS) are shown.
        protected override void InternalProcessRecord()
        {
            var job = SPFarm.Local.TimerService.JobDefinitions.Cast<SPJobDefinition>()
                .FirstOrDefault(j => string.Equals(j.Name, Identity, StringComparison.OrdinalIgnoreCase) || j.Id.ToString() == Identity);
            if (job == null)
            {
                throw new SPCmdletException("Cannot find an SPTimerJob object with Id or Name: " + Identity + ".");
            }
            var log = new VerboseLog(this);
            System.Diagnostics.Trace.Listeners.Add(log);
            try
            {
                job.RunNow();
            }
            finally
            {
                System.Diagnostics.Trace.Listeners.Remove(log);
            }
        }

        private sealed class VerboseLog : System.Diagnostics.TraceListener
        {
            private readonly Cmdlet cmdlet;
            public VerboseLog(Cmdlet cmdlet) => this.cmdlet = cmdlet;
            public override void Write(string message) => cmdlet.WriteVerbose(message);
            public override void WriteLine(string message) => cmdlet.WriteVerbose(message);
        }
    }

    [Cmdlet("Get", "SPTimerJob"), SPCmdlet(RequireLocalFarmExist = true)]
    public class GetSPTimerJobCmdlet : SPCmdlet
    {
        protected override void InternalProcessRecord() =>
            WriteObject(SPFarm.Local.TimerService.JobDefinitions.Select(j => new { j.Name, j.Title, Schedule = j.Schedule?.ToString() }));
    }

    [Cmdlet("Get", "SPFeature"), SPCmdlet(RequireLocalFarmExist = true)]
    public class GetSPFeatureCmdlet : SPCmdlet
    {
        [Parameter]
        public string Site { get; set; }

        // The features active at the site collection, or at the farm when no site is named.
        protected override void InternalProcessRecord()
        {
            var features = string.IsNullOrEmpty(Site) ? SPWebService.AdministrationService.Features : new SPSite(Site).Features;
            WriteObject(features.Select(f => new { f.Definition.DisplayName, f.Definition.Id, f.Definition.Scope }));
        }
    }

    [Cmdlet("Get", "SPFarm"), SPCmdlet(RequireLocalFarmExist = true)]
    public class GetSPFarmCmdlet : SPCmdlet
    {
        // The farm's property bag, one "key = value" line each.
        protected override void InternalProcessRecord() =>
            WriteObject(SPFarm.Local.Properties.Cast<DictionaryEntry>().Select(p => p.Key + " = " + p.Value).OrderBy(p => p));
    }

    [Cmdlet("Get", "SPWeb"), SPCmdlet(RequireLocalFarmExist = true)]
    public class GetSPWebCmdlet : SPCmdlet
    {
        [Parameter(Mandatory = true, Position = 0)]
        public string Identity { get; set; }

        // The site and root web ids, and the web's lists with their items (list item titles, or file urls in libraries).
        protected override void InternalProcessRecord()
        {
            var web = new SPSite(Identity).RootWeb;
            WriteObject(new { SiteId = web.Site.ID, WebId = web.ID });
            foreach (SPList list in web.Lists)
            {
                var items = list.Items.Cast<SPListItem>().Select(i => i.File != null ? i.File.Url : i.Title);
                WriteObject(new { List = list.Title, Id = list.ID, Url = list.RootFolder.ServerRelativeUrl, Items = string.Join(", ", items) });
            }
        }
    }
}
