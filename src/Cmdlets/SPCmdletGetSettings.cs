using System.Management.Automation;
using Microsoft.SharePoint.PowerShell;
using ZentaRel.RenmeTo.Utilities;

namespace ZentaRel.RenmeTo.Cmdlets
{
    /// <summary>
    /// Needs a local farm and a farm administrator; writes one SettingsData object with the current
    /// settings.
    /// </summary>
    [ Cmdlet(VerbsCommon.Get, "RenmeToSettings", SupportsShouldProcess = false),
    SPCmdlet(
        RequireLocalFarmExist = true,
        RequireUserMachineAdmin = false,
        RequireUserFarmAdmin = true
    )]
    public class SPCmdletGetSettings : SPCmdlet
    {
        // Runs before any pipeline input is processed.
        protected override void InternalBeginProcessing()
        {
            base.InternalBeginProcessing();
        }

        // Validates if the input values are acceptable by the cmdlet.
        protected override void InternalValidate()
        {
            base.InternalValidate();
        }

        // Process the input records.
        protected override void InternalProcessRecord()
        {
            SettingsData settings = new SettingsData();
            settings.DisableSanitization = SettingsUtilities.GetIsSanitizeDisabled();
            settings.DisablePreview = SettingsUtilities.GetIsPreviewDisabled();
            // The stored bool maps true to On and false to Off.
            settings.DefaultInlineHelpState = SettingsUtilities.GetDefaultInlineHelpState() ?
                GeneralUtilities.InlineHelpDefaultState.On : GeneralUtilities.InlineHelpDefaultState.Off;
            // The license key is written in its encrypted form.
            settings.LicenseKey = LicenseManagement.GetEncryptedLicenseKey();

            WriteObject(settings);
        }

        // Runs after all pipeline input has been processed.
        protected override void InternalEndProcessing()
        {
            base.InternalEndProcessing();
        }

        public class SettingsData
        {
            public bool DisableSanitization { get; set; }
            public bool DisablePreview { get; set; }
            public GeneralUtilities.InlineHelpDefaultState DefaultInlineHelpState { get; set; }
            public string LicenseKey { get; set; }
        }
    }
}
