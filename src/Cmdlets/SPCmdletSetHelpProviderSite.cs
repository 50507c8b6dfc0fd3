/*
 * Activates a fixed site-collection feature on each site collection given by Identity. Identity
 * can arrive from the pipeline, so one call can cover several sites. For each record the cmdlet
 * opens the site and activates the feature only when it is absent or when -Force is set.
 * Activation failures are reported as non-terminating errors, so later records still run.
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
    /// Marks a site collection as a RenmeTo Help Provider site.
    /// </summary>
    [Cmdlet(VerbsCommon.Set, "RenmeToHelpProviderSite", SupportsShouldProcess = false)]
    [SPCmdlet(RequireLocalFarmExist = true, RequireUserFarmAdmin = false, RequireUserMachineAdmin = false)]
    public class SPCmdletSetHelpProviderSite : SPCmdlet {
        [Alias("Site")]
        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true, HelpMessage = "The site collection to set as a RenmeTo Help Provider site.\r\n\r\nThe type must be a valid GUID, in the form 12345678-90ab-cdef-1234-567890bcdefgh; a valid URL, in the form http://site; or an instance of a valid SPSite object.")]
        public SPSitePipeBind Identity { get; set; }
        
        [Parameter(HelpMessage = "If specified, force the reactivation of associated features.")]
        public SwitchParameter Force { get; set; }
            
        protected override void InternalProcessRecord() {
            // Read resolves the bind to an SPSite. The using block disposes it after each record,
            // including when activation fails.
            using (SPSite site = this.Identity.Read()) {
                if (site == null) {
                    throw new SPCmdletException("The specified site collection could not be found.");
                }
                
                try {
                    this.EnableRibbonProviderFeature(site, Force);
                }
                catch (Exception ex) {
                    // The site is the error's target. A site that cannot be found throws above
                    // instead, which ends the whole pipeline.
                    WriteError(new ErrorRecord(ex, null, ErrorCategory.NotSpecified, site));
                }
            }
        }

        private void EnableRibbonProviderFeature(SPSite site, bool force) {
            Guid helpProviderId = new Guid("e4af74b6-7610-4499-adfe-e3eab45b6450");
            SPFeature helpProviderFeature = site.Features[helpProviderId];
            // Passing force to Features.Add reactivates a feature that is already active instead
            // of failing on it. Without -Force, an active feature only draws a warning.
            if (helpProviderFeature == null || force) {
                WriteVerbose("Enabling ZentaRel.RenmeTo.HelpProvider feature on site " + site.Url);
                site.Features.Add(helpProviderId, force);
            }
            else {
                WriteWarning("The ZentaRel.RenmeTo.HelpProvider feature is already enabled at the specified site. Use the -Force parameter to force a reactivation of the feature.");
            }
        }
    }
}
