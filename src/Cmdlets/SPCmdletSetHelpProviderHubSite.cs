using System;
using System.Management.Automation;
using Microsoft.SharePoint;
using Microsoft.SharePoint.PowerShell;
using ZentaRel.RenmeTo.Data;
using ZentaRel.RenmeTo.Utilities;

namespace ZentaRel.RenmeTo.Cmdlets {
	/// <summary>
	/// The parameter set chooses the hub scope: "Farm" records a farm-wide hub, "WebApplication"
	/// records a hub for the site's own web application.
	/// </summary>
	[Cmdlet(VerbsCommon.Set, "RenmeToHelpProviderHubSite", SupportsShouldProcess = false, DefaultParameterSetName = "Farm")]
	[SPCmdlet(RequireLocalFarmExist = true, RequireUserMachineAdmin = false, RequireUserFarmAdmin = false)]
	public class SPCmdletSetHelpProviderHubSite : SPCmdlet {
		#region Parameters
		/// <summary>
		/// The site collection to apply to
		/// </summary>
		[Parameter(Mandatory = true, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "Farm", HelpMessage = "The site collection to set as the RenmeTo Help Provider Hub site for the farm.\r\n\r\nThe type must be a valid GUID, in the form 12345678-90ab-cdef-1234-567890bcdefgh; a valid URL, in the form http://site; or an instance of a valid SPSite object.")]
		public SPSitePipeBind FarmHubSite { get; set; }

		/// <summary>
		/// The site collection to apply to
		/// </summary>
		[Parameter(Mandatory = true, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "WebApplication", HelpMessage = "The site collection to set as the RenmeTo Help Provider Hub site for the web application. The specified site collection will be the RenmeTo Help Provider Hub site for the site collection's host web application.\r\n\r\nThe type must be a valid GUID, in the form 12345678-90ab-cdef-1234-567890bcdefgh; a valid URL, in the form http://site; or an instance of a valid SPSite object.")]
		public SPSitePipeBind WebApplicationHubSite { get; set; }

		/// <summary>
		/// Force the reactivation of the features?
		/// </summary>
		[Parameter(HelpMessage = "If specified, force the reactivation of associated features.")]
		public SwitchParameter Force { get; set; }
		#endregion

		protected override void InternalBeginProcessing() {
			base.InternalBeginProcessing();
			// The license is checked once before any pipeline records, so an unlicensed run
			// touches no site.
			License license = LicenseManagement.GetLicense();

			if (!LicenseManagement.IsLicenseValid(license)) {
				throw new SPCmdletException(GeneralUtilities.GetResourceString("License_GenericInvalid"));
			}
			// Express licenses and an unset (zero) license type are both refused for hub
			// designation.
			if ((license.LicenseType == LicenseType.Express) || ((int)license.LicenseType) == 0) {
				// Check if it's valid for the Express edition.
				throw new SPCmdletException("The Set-RenmeToHelpProviderHubSite cmdlet is not valid with the RenmeTo Express edition.");
			}
		}

		/// <summary>
		/// Set the site collection as the RenmeTo Help Provider Hub site.
		/// </summary>
		protected override void InternalProcessRecord() {
			if (ParameterSetName == "Farm") {
				using (SPSite site = FarmHubSite.Read()) {
					// Check that the destination could be found
					if (site == null) {
						throw new SPCmdletException("The specified site collection could not be found.");
					}

					// Errors here are reported as non-terminating so other piped sites are still
					// processed; steps finished before the failure are not rolled back.
					try {
						// Enable the help provider feature
						EnableRibbonProviderFeature(site, Force);

						// Save the provider URL value
						SettingsUtilities.SetRenmeToHelpProviderFarmHubSiteUrl(site);

						// Add the default groups if required
						GeneralUtilities.AddAuthenticatedUsersToVisitorsGroup(site);
					}
					catch (Exception ex) {
						WriteError(new ErrorRecord(ex, null, ErrorCategory.NotSpecified, site));
					}
				}
			} else if (ParameterSetName == "WebApplication") {
				using (SPSite site = WebApplicationHubSite.Read()) {
					// Check that the destination could be found
					if (site == null) {
						throw new SPCmdletException("The specified site collection could not be found.");
					}

					try {
						// Enable the help provider feature
						EnableRibbonProviderFeature(site, Force);

						// Save the provider URL value
						SettingsUtilities.SetRenmeToHelpProviderWebApplicationHubSiteUrl(site);
					}
					catch (Exception ex) {
						WriteError(new ErrorRecord(ex, null, ErrorCategory.NotSpecified, site));
					}
				}
			}
		}

		/// <summary>
		/// Activate the feature, if not present, at the site level.
		/// </summary>
		private void EnableRibbonProviderFeature(SPSite site, bool force) {
			// This is the same provider feature ID that Reset-RenmeToHelpProviderSite looks for.
			Guid ribbonProviderFeatureId = new Guid("e4af74b6-7610-4499-adfe-e3eab45b6450");

			// Check if the feature already exists
			if (site.Features[ribbonProviderFeatureId] == null || force) {
				// Enable the feature
				WriteVerbose("Enabling ZentaRel.RenmeTo.HelpProvider feature on site " + site.Url);
				// With force, the feature is reactivated even when it is already present;
				// otherwise an active feature only gives a warning.
				site.Features.Add(ribbonProviderFeatureId, force);
			} else {
				WriteWarning("The ZentaRel.RenmeTo.HelpProvider feature is already enabled at the specified site. Use the -Force parameter to force a reactivation of the feature.");
			}
		}
	}
}
