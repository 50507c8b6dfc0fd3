/*
 * Tests the import commands and the farm hub setting on a farm whose single provider site
 * ProviderFarm set up. Help item XML and a zip built from the example content folder go through
 * the import commands. The tests then read back list items, Site Assets files and farm properties,
 * and find counts and refusals in the shell's Err text. The zip tests build their archive in the
 * temp folder and delete it at the end.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.PowerShell;
using Xunit;
using ZentaRel.RenmeTo.Cmdlets;

namespace ZentaRel.RenmeTo.Tests
{
    public class ImportCmdletTests
    {
        private const string Help = "http://localhost:8080/sites/help";
        /// <summary>
        /// example/content lies beside the hive root, under the same parent folder.
        /// </summary>
        private static readonly string Content = Path.Combine(Path.GetDirectoryName(Farm.Hive), "example", "content");

        private static Farm ProviderFarm()
        {
            var farm = new Farm();
            Assert.True(farm.Run($"New-SPSite -Url {Help}", $"Set-RenmeToHelpProviderSite -Identity {Help}"));
            return farm;
        }

        /// <summary>
        /// Opens the site again on every call, so the items come straight from the list.
        /// </summary>
        private static SPListItem[] Items() => new SPSite(Help).RootWeb.Lists["RenmeTo Help Items"].Items.Cast<SPListItem>().ToArray();

        /// <summary>
        /// Runs the hub command's record processing directly with the Farm parameter set, outside
        /// the shell, so the test can see what gets stored once the command goes ahead.
        /// </summary>
        private sealed class SetHubBehindLicence : SPCmdletSetHelpProviderHubSite
        {
            public void Process()
            {
                ParameterSetName = "Farm";
                InternalProcessRecord();
            }
        }

        [Fact]
        public void HelpItemsFileIsImportedAndAFileNotInTheExportFormatRefused()
        {
            var farm = ProviderFarm();
            // With -Verbose the run reports how many items it added and changed, and the test
            // finds that text in Err.
            Assert.True(farm.Run($"Import-RenmeToHelpItems -HelpProviderSite {Help} -InputFile {Path.Combine(Content, "RenmeToHelpItems.xml")} -Verbose"));
            // Titles are sorted so the list's own order does not matter.
            Assert.Equal(new[] { "Getting started", "Search tips" }, Items().Select(i => i.Title).OrderBy(t => t));
            Assert.Contains("(2 items added, 0 items changed)", farm.Err.ToString());
            // A plain text file fails to parse as XML, so Run returns false.
            Assert.False(farm.Run($"Import-RenmeToHelpItems -HelpProviderSite {Help} -InputFile {Path.Combine(Content, "Documents", "start.txt")}"));
            Assert.Contains("The input string is not a valid XML file.", farm.Err.ToString());
        }

        // A zip of example/content, as README makes it.
        private static string Zip()
        {
            // A new GUID for each name keeps separate runs from writing to the same file.
            string zip = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".zip");
            using (var archive = new Ionic.Zip.ZipFile())
            {
                // The folder's contents go to the archive root, so Documents/start.txt lands at
                // SiteAssets/1033/Documents/start.txt when imported for locale 1033.
                archive.AddDirectory(Content);
                archive.Save(zip);
            }
            return zip;
        }

        [Fact]
        public void ContentZipLandsInSiteAssetsWithItsLinksFixed()
        {
            var farm = ProviderFarm();
            string zip = Zip();
            Assert.True(farm.Run($"Import-RenmeToContent -ContentSite {Help} -InputFile {zip} -HelpProviderSite {Help} -Locale 1033 -Default"));
            var web = new SPSite(Help).RootWeb;
            Assert.Equal("Start here.\n", System.Text.Encoding.UTF8.GetString(web.GetFile("SiteAssets/1033/Documents/start.txt").OpenBinary()));
            Assert.True(web.GetFile("SiteAssets/1033/Icons/start.png").Exists);
            // Reads the raw XML that the import stored in the RenmeToXml field, looked up by the
            // field's Id.
            string xml = Items().Single(i => i.Title == "Getting started")[web.Lists["RenmeTo Help Items"].Fields.GetFieldByInternalName("RenmeToXml").Id].ToString();
            Assert.Contains("Link=\"/sites/help/SiteAssets/1033/Documents/start.txt\"", xml);
            // An XML file given where a zip is expected is refused.
            Assert.False(farm.Run($"Import-RenmeToContent -ContentSite {Help} -InputFile {Path.Combine(Content, "RenmeToHelpItems.xml")}"));
            Assert.Contains("is not a valid zip file", farm.Err.ToString());
            File.Delete(zip);
        }

        [Fact]
        public void ContentImportedAsDefaultTakesTheDefaultFromTheLastOne()
        {
            var farm = ProviderFarm();
            string zip = Zip(), team = "http://localhost:8080/sites/team";
            // Both imports claim -Default: first 1031 on the help site, then 1033 on the team
            // site. Err becomes the failure message.
            Assert.True(farm.Run($"New-SPSite -Url {team}", $"Import-RenmeToContent -ContentSite {Help} -InputFile {zip} -Locale 1031 -Default",
                $"Import-RenmeToContent -ContentSite {team} -InputFile {zip} -Locale 1033 -Default"), farm.Err.ToString());
            string hubs = SPFarm.Local.Properties["RenmeTo::ContentProviderHubSite"].ToString();
            // The farm property keeps exactly one default entry, and it belongs to the 1033 import
            // that ran last.
            Assert.Single(Regex.Matches(hubs, "IsDefault=\"true\"", RegexOptions.IgnoreCase));
            Assert.Matches(new Regex("Locale=\"1033\"[^>]*IsDefault=\"true\"", RegexOptions.IgnoreCase), hubs);
            File.Delete(zip);
        }

        [Fact]
        public void FarmHubSiteIsRefusedOnTheTrialAndStoredBehindTheLicence()
        {
            var farm = ProviderFarm();
            // From the shell, the trial licence stored at farm creation makes the command fail
            // with a licence message.
            Assert.False(farm.Run($"Set-RenmeToHelpProviderHubSite -FarmHubSite {Help}"));
            Assert.Contains("does not have a valid license", farm.Err.ToString());
            // The direct run stores the site's ID as the farm hub, which the listing then reports.
            new SetHubBehindLicence { FarmHubSite = new SPSitePipeBind(Help) }.Process();
            Assert.Equal(new SPSite(Help).ID.ToString(), SPFarm.Local.Properties["RenmeTo::HelpProviderHubSite"].ToString());
            Assert.True(farm.Run("Get-RenmeToHelpProviderSite"));
            Assert.Contains("IsFarmHub   : True", farm.Out.ToString());
        }
    }
}
