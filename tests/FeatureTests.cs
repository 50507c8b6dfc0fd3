using System;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Xunit;
using ZentaRel.RenmeTo.Cmdlets;
using ZentaRel.RenmeTo.Data;
using ZentaRel.RenmeTo.TimerJobs;

namespace ZentaRel.RenmeTo.Tests
{
    public class FeatureTests
    {
        private const string Help = "http://localhost:8080/sites/help", Team = "http://localhost:8080/sites/team";

        /// <summary>
        /// Looks the job up by name on every call, so once the farm feature is deactivated the
        /// tests see null.
        /// </summary>
        private static AnalyticsTimerJob Job() => SPFarm.Local.TimerService.JobDefinitions.GetValue<AnalyticsTimerJob>("job-renmeto-analytics");

        [Fact]
        public void FarmFeatureAddsTheAnalyticsJobAndItsDeactivationRemovesIt()
        {
            // Making the farm is enough to activate the farm feature: the job and its stored
            // feature version are checked before any command runs.
            var farm = new Farm();
            Assert.Equal("daily at 03:00:00", Job().Schedule.ToString());
            Assert.Equal("1.3.0.0", SPFarm.Local.Properties["ZentaRel.RenmeTo.CentralAdmin_FeatureVersion"]);
            // Run is true only if both lines succeed: the job is started while it still exists,
            // and then the feature is turned off.
            Assert.True(farm.Run("Start-SPTimerJob -Identity job-renmeto-analytics", "Disable-SPFeature -Identity ZentaRel.RenmeTo.CentralAdmin"));
            Assert.Null(Job());
            // With the job removed, starting it by name fails.
            Assert.False(farm.Run("Start-SPTimerJob -Identity job-renmeto-analytics"));
        }

        [Fact]
        public void StaplerStoresTheTrialKeyWhenNoneIsStored()
        {
            new Farm();
            // Farm creation alone filled this property; the key must parse as a trial licence,
            // which the licence check rejects.
            var license = new License((string)SPFarm.Local.Properties["RenmeTo::LicenseKey"], true);
            Assert.True(license.IsTrial);
            Assert.False(Utilities.LicenseManagement.IsLicenseValid(license));
        }

        [Fact]
        public void ProviderSiteGetsTheHiddenHelpItemsList()
        {
            var farm = new Farm();
            // The provider site is set twice on purpose: the second call only warns on Err, so
            // every line still succeeds.
            Assert.True(farm.Run($"New-SPSite -Url {Help}", $"Set-RenmeToHelpProviderSite -Identity {Help}", $"Set-RenmeToHelpProviderSite -Identity {Help}", "Get-RenmeToHelpProviderSite"));
            var web = new SPSite(Help).RootWeb;
            var list = web.GetList("/sites/help/Lists/RenmeToHelpItems");
            Assert.Equal("RenmeTo Help Items", list.Title);
            foreach (string field in new[] { "RenmeToXml", "RenmeToIcon", "RenmeToSize", "RenmeToScope", "RenmeToPermissions", "RenmeToUniqueId", "RenmeToMetadataXml", "RenmeToSelector" })
            {
                Assert.True(list.Fields.ContainsFieldWithStaticName(field), field);
            }
            Assert.Equal("1.2.0.0", web.AllProperties["ZentaRel.RenmeTo.HelpProvider_FeatureVersion"]);
            Assert.Contains("HelpProvider feature is already enabled", farm.Err.ToString());
            // Carriage returns are stripped so the newline-separated listing matches either line
            // ending.
            Assert.Contains($"Url         : {Help}\nIsWebAppHub : False\nIsFarmHub   : False", farm.Out.ToString().Replace("\r", ""));
            object site = Assert.Single(new SPCmdletGetHelpProviderSite().Invoke().Cast<object>()); // one pipeline object per site
            Assert.Equal(Help, site.GetType().GetProperty("Url").GetValue(site));
        }

        [Fact]
        public void ConsumerFeatureAddsTheWebPartFileAndItsDeactivationDeletesIt()
        {
            var farm = new Farm();
            Assert.True(farm.Run($"New-SPSite -Url {Team}", $"Reset-RenmeToHelpConsumerSite -Site {Team} -Enable"));
            // Reopens the site on each call, so each result shows the gallery as it is at that
            // moment.
            Func<string[]> gallery = () => new SPSite(Team).RootWeb.Lists["Web Part Gallery"].Items.Cast<SPListItem>().Select(i => i.File.Name).ToArray();
            Assert.Equal(new[] { "RenmeToWebPart.webpart" }, gallery());
            Assert.True(farm.Run($"Disable-SPFeature -Identity ZentaRel.RenmeTo.HelpConsumer -Url {Team}"));
            Assert.Empty(gallery());
        }

        [Fact]
        public void ConsumerFeatureLogsThatExpressNeedsTheProviderOnItsSite()
        {
            // License caches an Express licence in the front end, and RunInRequest runs the
            // activation where the licence check can find it; the warning is looked for in the
            // trace log, and Err serves as the failure message.
            var farm = new Farm(true);
            Assert.True(farm.Run($"New-SPSite -Url {Team}"));
            farm.License(LicenseType.Express);
            Assert.True(farm.RunInRequest($"Enable-SPFeature -Identity ZentaRel.RenmeTo.HelpConsumer -Url {Team}"), farm.Err.ToString());
            Assert.Contains("RenmeTo Express needs the help provider feature activated on this site collection.", farm.Log);
        }

        [Fact]
        public void ResetProviderSiteWarnsWhereTheFeatureIsNotActive()
        {
            var farm = new Farm();
            Assert.True(farm.Run($"New-SPSite -Url {Team}", $"Reset-RenmeToHelpProviderSite -Site {Team}"));
            Assert.Contains("HelpProvider feature is not enabled at the specified site", farm.Err.ToString());
            // A URL with no site collection behind it makes the command fail.
            Assert.False(farm.Run("Reset-RenmeToHelpProviderSite -Site http://localhost:8080/sites/none"));
        }
    }
}
