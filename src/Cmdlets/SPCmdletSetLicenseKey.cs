/*
 * Validates a licence key given on the command line, saves it farm-wide and, for a non-trial
 * licence, submits the licence details. Validation runs once in InternalBeginProcessing, before
 * any write, so an invalid key leaves the stored key untouched.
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
    /// Sets the RenmeTo Standard/Professional license key.
    /// </summary>
    [Cmdlet(VerbsCommon.Set, "RenmeToLicenseKey", SupportsShouldProcess = false)]
    [SPCmdlet(RequireLocalFarmExist = true, RequireUserMachineAdmin = false, RequireUserFarmAdmin = true)]
    public class SPCmdletSetLicenseKey : SPCmdlet {
        [Parameter(Position = 0, ValueFromPipeline = false, ValueFromPipelineByPropertyName = false, Mandatory = true, HelpMessage = "The RenmeTo License Key provided to you.")]
        public string LicenseKey { get; set; }

        protected override void InternalBeginProcessing() {
            base.InternalBeginProcessing();

            // The key is checked before any record is processed. An empty key is rejected even if
            // the licence built from it would pass.
            License license = new License(LicenseKey, isEncrypted: true);
            if (string.IsNullOrEmpty(LicenseKey) || !LicenseManagement.IsLicenseValid(license)) {
                throw new SPCmdletException(GeneralUtilities.GetResourceString("License_GenericInvalid"));
            }

        }

        protected override void InternalValidate() {
            base.InternalValidate();
        }

        protected override void InternalProcessRecord() {
            // The key is trimmed only here. Validation above sees the raw input, while the saved
            // key has surrounding whitespace removed.
            string key = LicenseKey.Trim();

            LicenseManagement.SaveLicenseKey(key);

            // After saving, the licence is read back through GetLicense instead of reusing the one
            // built in InternalBeginProcessing. Trial licences are not submitted.
            License license = LicenseManagement.GetLicense();
            if (!license.IsTrial) {
                LicenseManagement.SubmitLicenseInfo(license);
            }

            WriteWarning("License details are cached for 15 minutes by each web application. An IISRESET may be necessary for you to see your changes immediately.");
        }
    }
}
