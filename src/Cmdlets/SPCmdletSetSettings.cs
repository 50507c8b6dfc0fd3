/*
 * Changes the product's stored settings from PowerShell and requires a local farm and a farm
 * administrator. Each nullable switch is written through SettingsUtilities only when it was
 * supplied, so any setting left out keeps its stored value. A caching warning is then written on
 * every run.
 */
using System.Management.Automation;
using Microsoft.SharePoint.PowerShell;
using ZentaRel.RenmeTo.Utilities;

namespace ZentaRel.RenmeTo.Cmdlets
{
    [Cmdlet(VerbsCommon.Set, "RenmeToSettings", SupportsShouldProcess = false),
    SPCmdlet(
        RequireLocalFarmExist = true,
        RequireUserMachineAdmin = false,
        RequireUserFarmAdmin = true
    )]
    public class SPCmdletSetSettings : SPCmdlet
    {

        /// <summary>
        /// Being nullable separates "not given" from an explicit false, which a plain bool could
        /// not do.
        /// </summary>
        [Parameter(Mandatory = false, Position = 0,
        ValueFromPipeline = false, ValueFromPipelineByPropertyName = false,
        HelpMessage = "Disable sanitization of HTML provided for link tags.")]
        public bool? DisableSanitization
        {
            get;
            set;
        }

        [Parameter(Mandatory = false, Position = 1,
        ValueFromPipeline = false, ValueFromPipelineByPropertyName = false,
        HelpMessage = "Disable previewing of help items.")]
        public bool? DisablePreview
        {
            get;
            set;
        }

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
            // Null means the parameter was omitted, so the stored value is left alone rather than
            // reset to false.
            if (DisableSanitization != null)
            {
                SettingsUtilities.SetIsSanitizeDisabled((bool)DisableSanitization);
            }

            if (DisablePreview != null)
            {
                SettingsUtilities.SetIsPreviewDisabled(DisablePreview.Value);
            }

            // This is emitted even when neither parameter was passed and nothing was written.
            this.WriteWarning("Settings are cached for 15 minutes by each web application. An IISRESET may be necessary for you to see your changes immediately.");

        }

        // Runs after all pipeline input has been processed.
        protected override void InternalEndProcessing()
        {
            base.InternalEndProcessing();
        }
    }
}
