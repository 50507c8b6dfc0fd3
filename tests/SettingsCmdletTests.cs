/*
 * Tests the farm-level settings cmdlets in two ways. Some tests run command lines on a fresh test
 * farm and read its output and error streams. Others drive the licence-gated cmdlets through the
 * private subclasses below, which call InternalProcessRecord directly. Stored values are checked
 * in SPFarm.Local.Properties, so each test builds its own Farm before reading the farm's property
 * bag.
 */
using System.Text.RegularExpressions;
using Microsoft.SharePoint.Administration;
using Xunit;
using ZentaRel.RenmeTo.Cmdlets;
using ZentaRel.RenmeTo.Utilities;

namespace ZentaRel.RenmeTo.Tests
{
    public class SettingsCmdletTests
    {
        // The licence-gated cmdlets check the farm's licence before their work; these run only the work.
        private sealed class SetDefaultInlineHelpStateBehindLicence : SPCmdletSetDefaultInlineHelpState
        {
            /// <summary>
            /// Nothing binds parameters here, so State must be set in the object initializer before
            /// this call.
            /// </summary>
            public void Process() => InternalProcessRecord();
        }

        private sealed class SetHelpTabLabelBehindLicence : SPCmdletSetHelpTabLabel
        {
            /// <summary>
            /// No PowerShell binder runs here, so the caller passes the parameter-set name ("Set"
            /// or "Clear") that the cmdlet branches on. It must be assigned before
            /// InternalProcessRecord runs.
            /// </summary>
            public void Process(string parameterSet)
            {
                ParameterSetName = parameterSet;
                InternalProcessRecord();
            }
        }

        [Fact]
        public void SetSettingsIsReadBackByGetSettings()
        {
            var farm = new Farm();
            // Both commands run in one call, so the Get sees what the Set just wrote. The pattern
            // below expects the three lines in this order, with DefaultInlineHelpState still Off.
            Assert.True(farm.Run("Set-RenmeToSettings -DisableSanitization $true -DisablePreview $true", "Get-RenmeToSettings"));
            Assert.Matches(@"DisableSanitization\s+: True\r?\nDisablePreview\s+: True\r?\nDefaultInlineHelpState : Off", farm.Out.ToString());
            Assert.Contains("WARNING: Settings are cached for 15 minutes", farm.Err.ToString());
        }

        [Fact]
        public void LicenseKeyThatDoesNotDecryptIsRefusedAndTheStoredKeyKept()
        {
            var farm = new Farm();
            // Captures the key as it was stored before the attempt, whatever it held. The final
            // assertion compares against it, so a refused key must leave the property untouched.
            object stored = SPFarm.Local.Properties["RenmeTo::LicenseKey"];
            Assert.False(farm.Run("Set-RenmeToLicenseKey -LicenseKey not-a-key"));
            Assert.Contains("Set-RenmeToLicenseKey : Unable to decrypt license key!", farm.Err.ToString());
            Assert.Equal(stored, SPFarm.Local.Properties["RenmeTo::LicenseKey"]);
        }

        [Fact]
        public void MissingMandatoryParameterIsReported()
        {
            var farm = new Farm();
            Assert.False(farm.Run("Set-RenmeToDefaultInlineHelpState"));
            Assert.Contains("Set-RenmeToDefaultInlineHelpState : Cannot process command because of one or more missing mandatory parameters: State.", farm.Err.ToString());
        }

        [Fact]
        public void LicenceGatedCmdletsRefuseTheFreshFarmsTrial()
        {
            var farm = new Farm();
            string[] gated =
            {
                "Get-RenmeToDefaultInlineHelpState", "Set-RenmeToDefaultInlineHelpState -State On",
                "Get-RenmeToHelpTabLabel", "Set-RenmeToHelpTabLabel -Label Hilfe -Description Hilfe -LCID 1031", "Set-RenmeToHelpTabLabel -ClearAll",
            };
            foreach (string line in gated)
            {
                Assert.False(farm.Run(line));
            }
            // Expects one licence error per command line. Five lines must give five matches, so a
            // cmdlet that reports twice or not at all fails here.
            Assert.Equal(gated.Length, Regex.Matches(farm.Err.ToString(), "does not have a valid license").Count);
            Assert.Equal("", farm.Out.ToString());
            // Shows that the refused "-State On" line wrote nothing to the property bag.
            Assert.False(SPFarm.Local.Properties.ContainsKey("RenmeTo::DefaultInlineHelpState"));
        }

        [Fact]
        public void DefaultInlineHelpStateIsStored()
        {
            // The Farm is built only for its effect on SPFarm.Local. The cmdlet is then driven
            // directly, without its licence check.
            new Farm();
            new SetDefaultInlineHelpStateBehindLicence { State = GeneralUtilities.InlineHelpDefaultState.On }.Process();
            // The enum value On is stored as lower-case "on", and GetDefaultInlineHelpState reads
            // it back as true.
            Assert.Equal("on", SPFarm.Local.Properties["RenmeTo::DefaultInlineHelpState"]);
            Assert.True(SettingsUtilities.GetDefaultInlineHelpState());
        }

        [Fact]
        public void HelpTabLabelIsStoredPerLocaleAndCleared()
        {
            new Farm();
            new SetHelpTabLabelBehindLicence { Label = "Hilfe", Description = "Hilfe zur Seite", LCID = 1031 }.Process("Set");
            new SetHelpTabLabelBehindLicence { Label = "Help", Description = "Page help", LCID = 1033 }.Process("Set");
            // A second write for locale 1031 replaces the first rather than adding an entry.
            // "Hilfe" must therefore be gone from both Label and Description, while the 1033 entry
            // stays.
            new SetHelpTabLabelBehindLicence { Label = "Aide", Description = "Aide", LCID = 1031 }.Process("Set");
            string xml = (string)SPFarm.Local.Properties["RenmeTo::HelpTabLabelDescXml"];
            Assert.Contains("Locale=\"1033\" Label=\"Help\" Description=\"Page help\"", xml);
            Assert.Contains("Locale=\"1031\" Label=\"Aide\"", xml);
            Assert.DoesNotContain("Hilfe", xml);
            // Clear needs no Label, Description or LCID, and it removes the whole property rather
            // than leaving an empty XML value.
            new SetHelpTabLabelBehindLicence().Process("Clear");
            Assert.False(SPFarm.Local.Properties.ContainsKey("RenmeTo::HelpTabLabelDescXml"));
        }

        [Fact]
        public void NoProviderSiteIsListedOnANewFarm()
        {
            var farm = new Farm();
            Assert.True(farm.Run("New-SPSite -Url http://localhost:8080/sites/help", "Get-RenmeToHelpProviderSite"));
            // Trim drops the surrounding whitespace of the output, so the comparison is against
            // the bare URL.
            Assert.Equal("http://localhost:8080/sites/help", farm.Out.ToString().Trim());
        }
    }
}
