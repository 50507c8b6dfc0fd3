/*
 * Drives a farm's Central Administration pages by GET and postback, then checks through PowerShell
 * runs what the pages stored. A licence key that does not load is refused and leaves the stored
 * one in place. The hub-site page saves farm and web-application hubs only for a licensed farm and
 * only for URLs of existing site collections.
 */
using System.Text.RegularExpressions;
using Xunit;
using ZentaRel.RenmeTo.Data;

namespace ZentaRel.RenmeTo.Tests
{
    /// <summary>The Central Administration pages, through requests to the farm's http://localhost:2016/ (jobs J30, J31).</summary>
    public class AdminPageTests
    {
        private const string Admin = "http://localhost:2016/_admin/ZentaRel.RenmeTo/", Web = "http://localhost:8080";

        [Fact]
        public void LicencePageShowsTheStoredLicenceAndRefusesAKeyThatDoesNotLoad()
        {
            var farm = new Farm(true);
            string url = Admin + "ManageRenmeToLicense.aspx", page = farm.Get(url).Text;
            Assert.Contains("RenmeTo Standard Trial for SharePoint 2016 - 1.2.0.0<ul><li>Licensed Versions: 1.2.0.0 - 1.2.99.99</li>", page);
            Assert.True(farm.Run("Get-SPFarm"));
            // The stored key is captured before the postback so that it can be compared with what
            // Get-SPFarm prints after it.
            string key = Regex.Match(farm.Out.ToString(), "RenmeTo::LicenseKey = \\S+").Value;
            page = farm.PostBack(url, page, "licenseKeyTextBox= not-a-key ", "btnOk=OK").Text;
            Assert.Contains("The license key is not valid.</span>", page);
            Assert.True(farm.Run("Get-SPFarm"));
            Assert.Matches("RenmeTo::LicenseKey = [A-Za-z0-9+/]{40,}", key);
            // Two matches of the captured key, one for each Get-SPFarm run, show that the refused
            // key left the stored one unchanged.
            Assert.Equal(2, Regex.Matches(farm.Out.ToString(), Regex.Escape(key)).Count);
        }

        [Fact]
        public void HubSitesPageSetsTheHubsThatTheCmdletReadsBack()
        {
            var farm = new Farm(true);
            Assert.True(farm.Run($"New-SPSite -Url {Web}/sites/help", $"New-SPSite -Url {Web}/sites/team"));
            farm.License(LicenseType.StandardTrial);
            string url = Admin + "ManageHubSites.aspx", page = farm.Get(url).Text;
            Assert.Contains("<label>http://localhost:8080/</label>", page);
            // The web-application hub is posted with a trailing slash, and the checks below expect
            // it read back and shown as .../sites/team without one.
            var answer = farm.PostBack(url, page, $"farmHubUrlTextBox={Web}/sites/help", $"webAppHubUrlTextBox={Web}/sites/team/", "OkButton=OK");
            // A save that succeeds answers with a redirect to the general settings page rather
            // than with the page itself.
            Assert.Equal("/generalapplicationsettings.aspx", answer.Headers["Location"]);
            Assert.True(farm.Run("Get-RenmeToHelpProviderSite"), farm.Err.ToString());
            Assert.Matches("sites/help\\s+IsWebAppHub : False\\s+IsFarmHub   : True\\s+Url +: http://localhost:8080/sites/team\\s+IsWebAppHub : True", farm.Out.ToString());
            Assert.Contains($"value=\"{Web}/sites/team\"", farm.Get(url).Text);
        }

        [Fact]
        public void HubSitesPageRefusesWithoutLicenceAndAUrlThatIsNoSiteCollection()
        {
            var farm = new Farm(true);
            string url = Admin + "ManageHubSites.aspx";
            Assert.Contains("RenmeTo does not have a valid license.", farm.Get(url).Text);
            Assert.True(farm.Run($"New-SPSite -Url {Web}/sites/help"));
            farm.License(LicenseType.StandardTrial);
            // Each postback starts from a freshly fetched page, so the two refused URLs are tried
            // one at a time.
            string page = farm.PostBack(url, farm.Get(url).Text, $"farmHubUrlTextBox={Web}/sites/none", "OkButton=OK").Text;
            Assert.Contains("The farm hub must be the URL of an existing site collection.", page);
            page = farm.PostBack(url, farm.Get(url).Text, $"webAppHubUrlTextBox={Web}/sites/none", "OkButton=OK").Text;
            Assert.Contains("The specified Site Collection does not exist.", page);
            Assert.True(farm.Run("Get-RenmeToHelpProviderSite"));
            // Neither refused URL was saved, so the cmdlet's output has no IsFarmHub line.
            Assert.DoesNotContain("IsFarmHub", farm.Out.ToString());
        }
    }
}
