/*
 * Resets the help provider feature in one of two ways. Given a site collection, it resets that
 * site only when the feature with this ID is already activated there, and otherwise writes a
 * warning. Without a site, it resets every site collection where that feature is found, across the
 * non-administration web applications of the farm. Both paths call
 * FeatureUtilities.ResetRibbonProviderFeature with false. In the farm-wide path a failure on one
 * site is logged and the loop continues, and each site collection is disposed in a finally block.
 */
using System;
using System.Management.Automation;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.PowerShell;
using ZentaRel.RenmeTo.Utilities;

namespace ZentaRel.RenmeTo.Cmdlets {
	[Cmdlet(VerbsCommon.Reset, "RenmeToHelpProviderSite", SupportsShouldProcess = false)]
	[SPCmdlet(RequireLocalFarmExist = true, RequireUserMachineAdmin = false, RequireUserFarmAdmin = false)]
	public class SPCmdletResetHelpProviderSite : SPCmdlet {
		#region Parameters
		/// <summary>
		/// The site collection to apply to
		/// </summary>
		[Parameter(Mandatory = false, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, HelpMessage = "The RenmeTo Help Provider site collection to reset. If not specified then all existing RenmeTo Help Provider site collections will be reset.\r\n\r\nThe type must be a valid GUID, in the form 12345678-90ab-cdef-1234-567890bcdefgh; a valid URL, in the form http://site; or an instance of a valid SPSite object.")]
		public SPSitePipeBind Site { get; set; }
		#endregion

		/// <summary>
		/// Reset the RenmeTo Help Provider feature.
		/// </summary>
		protected override void InternalProcessRecord() {
			// Check that the user has specified a destination
			if (Site != null) {
				// A site that cannot be found raises a cmdlet exception instead of a warning.
				using (SPSite site = Site.Read()) {
					// Check that the destination could be found
					if (site == null) {
						throw new SPCmdletException("The specified site collection could not be found.");
					}

					// Check if the feature already exists
					SPFeature existingFeature = site.Features[new Guid("e4af74b6-7610-4499-adfe-e3eab45b6450")];
					// The indexer returns null when the feature is not activated on the site
					// collection. This is the same ID that Set-RenmeToHelpProviderHubSite
					// activates.
					bool enableFeature = existingFeature != null;
					if (enableFeature) {
						WriteVerbose("Resetting \"ZentaRel.RenmeTo.HelpProvider\" feature on site \"" + site.Url + "\"");
						FeatureUtilities.ResetRibbonProviderFeature(site, false);
					} else {
						WriteWarning("The ZentaRel.RenmeTo.HelpProvider feature is not enabled at the specified site. Use the Set-RenmeToHelpProviderSite or the Set-RenmeToHelpProviderHubSite cmdlet to set the site collection as a RenmeTo Help Provider site.");
					}
				}
			} else {
				// The farm-wide path visits only web services, because only they expose web
				// applications.
				foreach (SPService service in SPFarm.Local.Services) {
					if (service is SPWebService) {
						SPWebService webService = (service as SPWebService);

						// Iterate over each web application
						foreach (SPWebApplication webApp in webService.WebApplications) {
							// Skip the Central Administration web application
							if (webApp.IsAdministrationWebApplication) {
								// The Central Administration web application is skipped.
								continue;
							}

							// Iterate through the features
							foreach (SPFeature existingFeature in webApp.QueryFeatures(new Guid("e4af74b6-7610-4499-adfe-e3eab45b6450"), false)) {
								try {
									// Hint the user we're running
									WriteVerbose("Resetting \"ZentaRel.RenmeTo.HelpProvider\" feature on site \"" + (existingFeature.Parent as SPSite).Url + "\"");
									FeatureUtilities.ResetRibbonProviderFeature((existingFeature.Parent as SPSite), false);
								}
								catch (Exception ex) {
									// The failure is logged and the loop continues with the next
									// site collection.
									LoggingService.LogError(LoggingCategories.FeatureActivation, "Unable to activate feature at the site collection.", ex);
								}
								finally {
									// Disposal runs even after a failed reset, and its own errors
									// are logged so they do not end the loop.
									try {
										// Always close the site collection
										(existingFeature.Parent as SPSite).Dispose();
									}
									catch (Exception ex) {
										LoggingService.LogError(LoggingCategories.FeatureActivation, "Unable to dispose site collection.", ex);
									}
								}
							}
						}
					}
				}
			}
		}
	}
}
