using System.ComponentModel;
using System.Management.Automation;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.PowerShell;
using ZentaRel.RenmeTo.Utilities;
using ZentaRel.RenmeTo.Data;

namespace ZentaRel.RenmeTo.Cmdlets {
    /// <summary>
    /// Gets the RenmeTo inline help feature default value. By default, the value is set to off. This property
    /// affects all web applications in the local server farm.
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "RenmeToDefaultInlineHelpState", SupportsShouldProcess = false)]
    [SPCmdlet(RequireLocalFarmExist = true, RequireUserMachineAdmin=false, RequireUserFarmAdmin=true)]
    public class SPCmdletGetDefaultInlineHelpState : SPCmdlet {
        /// <summary>
        /// The licence is checked on every call. The result is the On/Off enum rather than a bool,
        /// so it matches the State parameter of Set-RenmeToDefaultInlineHelpState.
        /// </summary>
        protected override void InternalProcessRecord() {
            Data.License license = LicenseManagement.GetLicense();
            if (!LicenseManagement.IsLicenseValid(license)) {
                throw new SPCmdletException(GeneralUtilities.GetResourceString("License_GenericInvalid"));
            }

            if (SettingsUtilities.GetDefaultInlineHelpState()) {
                WriteObject(GeneralUtilities.InlineHelpDefaultState.On);
            }
            else {
                WriteObject(GeneralUtilities.InlineHelpDefaultState.Off);
            }
        }
    }

    /// <summary>
    /// Sets the RenmeTo inline help feature default value. By default, the value is set to off. This property
    /// affects all web applications in the local server farm.
    /// </summary>
    [Cmdlet(VerbsCommon.Set, "RenmeToDefaultInlineHelpState", SupportsShouldProcess = false)]
    [SPCmdlet(RequireLocalFarmExist = true, RequireUserMachineAdmin=false, RequireUserFarmAdmin=true)]
    public class SPCmdletSetDefaultInlineHelpState : SPCmdlet {
        #region Parameters
        [Parameter(Position = 0, ValueFromPipeline = false, ValueFromPipelineByPropertyName = false, Mandatory = true, HelpMessage = "The default state for the RenmeTo Inline Help feature. The default value is Off. Valid values are \"On\" and \"Off\".")]
        public GeneralUtilities.InlineHelpDefaultState State { get; set; }
        #endregion

        /// <summary>
        /// An invalid licence stops the cmdlet before the farm-wide setting is touched.
        /// </summary>
        protected override void InternalBeginProcessing() {
            base.InternalBeginProcessing();

            Data.License license = LicenseManagement.GetLicense();
            if (!LicenseManagement.IsLicenseValid(license)) {
                throw new SPCmdletException(GeneralUtilities.GetResourceString("License_GenericInvalid"));
            }
        }

        protected override void InternalValidate() {
            base.InternalValidate();
        }

        protected override void InternalProcessRecord() {
            // Only On enables inline help by default. Off maps to false.
            SettingsUtilities.SetDefaultInlineHelpState(State == GeneralUtilities.InlineHelpDefaultState.On);
            // Web applications keep the previous value for up to 60 minutes, so the change may not
            // show at once.
            WriteWarning("Values are cached for 60 minutes by each web application. An IISRESET may be necessary for you to see your changes.");
        }
    }
}
