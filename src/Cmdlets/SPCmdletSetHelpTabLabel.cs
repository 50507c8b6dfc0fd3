/*
 * Stores or removes custom labels and descriptions for the ribbon tab in farm-wide settings,
 * choosing the action by parameter set. The default "Set" set saves one label and description for
 * one locale through SettingsUtilities. The "Clear" set deletes the farm property that holds all
 * of them. Licence checks run once before any record, and every record ends with a warning that
 * web applications cache the tab details.
 */
using System;
using System.Management.Automation;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.PowerShell;
using ZentaRel.RenmeTo.Utilities;
using ZentaRel.RenmeTo.Data;

namespace ZentaRel.RenmeTo.Cmdlets {
    /// <summary>
    /// Sets or clears the name given to the RenmeTo ribbon tab.
    /// </summary>
    [Cmdlet(VerbsCommon.Set, "RenmeToHelpTabLabel", SupportsShouldProcess = false, DefaultParameterSetName = "Set")]
    [SPCmdlet(RequireLocalFarmExist = true, RequireUserMachineAdmin = false, RequireUserFarmAdmin = true)]
    public class SPCmdletSetHelpTabLabel : SPCmdlet {
        #region Parameters
        /// <summary>
        /// Label, Description and LCID belong only to the "Set" set and are all mandatory there.
        /// Supplying only some of them fails parameter binding before InternalProcessRecord runs.
        /// </summary>
        [Parameter(ParameterSetName="Set", Position = 0, ValueFromPipeline = false, ValueFromPipelineByPropertyName = false, Mandatory = true, HelpMessage = "The label to use for the RenmeTo ribbon tab.")]
        public string Label { get; set; }
        
        [Parameter(ParameterSetName = "Set", Position = 1, ValueFromPipeline = false, ValueFromPipelineByPropertyName = false, Mandatory = true, HelpMessage = "The description to use for the RenmeTo ribbon tab.")]
        public string Description { get; set; }

        /// <summary>
        /// The value is passed to SetTabLabelDesc unchanged.
        /// </summary>
        [Parameter(ParameterSetName = "Set", Position = 2, ValueFromPipeline = false, ValueFromPipelineByPropertyName = false, Mandatory = true, HelpMessage = "The 4-digit locale ID for the label.")]
        public UInt32 LCID { get; set; }

        /// <summary>
        /// ClearAll is the only parameter of the "Clear" set, and its value is never read. Choosing
        /// the set is what makes the cmdlet clear.
        /// </summary>
        [Parameter(ParameterSetName = "Clear", Position = 0, ValueFromPipeline = false, ValueFromPipelineByPropertyName = false, Mandatory = true, HelpMessage = "Clear all custom tab labels.")]
        public SwitchParameter ClearAll { get; set; }
        #endregion

        /// <summary>
        /// Runs once before any record. A missing or invalid licence, or an Express or Express trial
        /// edition, stops the cmdlet before anything is written.
        /// </summary>
        protected override void InternalBeginProcessing() {
            base.InternalBeginProcessing();

            License license = LicenseManagement.GetLicense();
            if (!LicenseManagement.IsLicenseValid(license)) {
                throw new SPCmdletException(GeneralUtilities.GetResourceString("License_GenericInvalid"));
            }
            if (license.LicenseType == LicenseType.Express || license.LicenseType == LicenseType.ExpressTrial) {
                throw new SPCmdletException("The Set-RenmeToHelpTabLabel cmdlet is not valid with the RenmeTo Express edition.");
            }
        }

        protected override void InternalValidate() {
            base.InternalValidate();
        }

        protected override void InternalProcessRecord() {
            if (base.ParameterSetName == "Set") {
                SettingsUtilities.SetTabLabelDesc(LCID, Label, Description);
            }
            else if (base.ParameterSetName == "Clear") {
                SPFarm farm = SPFarm.Local;
                // Nothing is written when the property is missing or already null, so a second
                // clear costs no farm update. Update persists the removal; without it, the change
                // would stay on the in-memory farm object only.
                if (farm.Properties.ContainsKey("RenmeTo::HelpTabLabelDescXml")) {
                    if (farm.Properties["RenmeTo::HelpTabLabelDescXml"] != null) {
                        farm.Properties.Remove("RenmeTo::HelpTabLabelDescXml");
                        farm.Update();
                    }
                }
            }

            // The warning is written for both sets, even when Clear found nothing to remove.
            WriteWarning("Tab details are cached for 60 minutes by each web application. An IISRESET may be necessary for you to see your changes.");
        }
    }
}
