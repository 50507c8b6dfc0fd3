/*
 * Resets a help consumer feature on site collections in one of three ways. If -Site is given, only
 * that site collection is reset. If -Enable is set without a site, every site collection in the
 * farm is reset with enabling forced on. Otherwise, only site collections where the feature with
 * the queried ID is found are reset, across the non-administration web applications. All of the
 * work goes through FeatureUtilities.ResetRibbonFeature. In both farm-wide paths a failure on one
 * site is logged and the loop moves on, and each site collection is disposed in a finally block.
 */
using System;
using System.Management.Automation;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.PowerShell;
using ZentaRel.RenmeTo.Utilities;

namespace ZentaRel.RenmeTo.Cmdlets {
	/// <summary>
	/// The default set "Farm" is not declared by any parameter, so calling without -Site binds to
	/// it and leaves Site null, which selects one of the farm-wide branches below.
	/// </summary>
	[Cmdlet(VerbsCommon.Reset, "RenmeToHelpConsumerSite", SupportsShouldProcess = false, DefaultParameterSetName = "Farm")]
	[SPCmdlet(RequireLocalFarmExist = true, RequireUserMachineAdmin = false, RequireUserFarmAdmin = false)]
	public class SPCmdletResetHelpConsumerSite : SPCmdlet {
		#region Parameters
		/// <summary>
		/// The site collection to apply to
		/// </summary>
		[Parameter(ParameterSetName = "Site", Mandatory = true, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, HelpMessage = "The site collection to set as RenmeTo Help Consumer. If not specified then all site collections will be reset.\r\n\r\nThe type must be a valid GUID, in the form 12345678-90ab-cdef-1234-567890bcdefgh; a valid URL, in the form http://site; or an instance of a valid SPSite object.")]
		public SPSitePipeBind Site { get; set; }

		/// <summary>
		/// Enable the feature where not already enabled?
		/// </summary>
		[Parameter(HelpMessage = "If specified, enable the RenmeTo Help Consumer Feature on the specified site, if not already enabled.")]
		public SwitchParameter Enable { get; set; }
		#endregion

		/// <summary>
		/// Reset the RenmeTo Help Consumer feature.
		/// </summary>
		protected override void InternalProcessRecord() {
			// The single-site path lets errors propagate as cmdlet exceptions instead of logging
			// them, so the caller sees the failure directly.
			if (Site != null) {
				using (SPSite site = Site.Read()) {
					// Check that the destination could be found
					if (site == null) {
						throw new SPCmdletException("The specified site collection could not be found.");
					}

					WriteVerbose("Resetting \"ZentaRel.RenmeTo.HelpConsumer\" feature on site \"" + site.Url + "\"");
					// Enable is passed through, so the feature is enabled here only when -Enable
					// was given.
					FeatureUtilities.ResetRibbonFeature(site, Enable);
				}
			} else if (Enable) {
				// Each SPSite returned here is owned by this loop, so it must be disposed after
				// use whether or not the reset succeeds.
				foreach (SPSite siteCollection in GeneralUtilities.GetAllSitesInFarm()) {
					try {
						if (siteCollection != null) {
							// Hint the user we're running
							WriteVerbose("Enabling \"ZentaRel.RenmeTo.HelpConsumer\" feature on site \"" + siteCollection.Url + "\"");
							FeatureUtilities.ResetRibbonFeature(siteCollection, true);
						}
					}
					catch (Exception ex) {
						// Logging instead of rethrowing lets the remaining site collections still
						// be processed after one fails.
						LoggingService.LogError(LoggingCategories.FeatureActivation, "Unable to activate feature at the site collection.", ex);
					}
					finally {
						try {
							if (siteCollection != null) {
								siteCollection.Dispose();
							}
						}
						catch (Exception ex) {
							LoggingService.LogError(LoggingCategories.FeatureActivation, "Unable to dispose site collection.", ex);
						}
					}
				}
			} else {
				// Without -Enable, only site collections where the feature is found are reset, and
				// false is passed so enabling is not forced.
				foreach (SPService service in SPFarm.Local.Services) {
					if (service is SPWebService) {
						SPWebService webService = (service as SPWebService);

						// Iterate over each web application
						foreach (SPWebApplication webApp in webService.WebApplications) {
							// Skip the Central Administration web application
							if (webApp.IsAdministrationWebApplication) {
								// Central Administration is never reset.
								continue;
							}

							// Iterate through the features
							foreach (SPFeature existingFeature in webApp.QueryFeatures(new Guid("4a2b3e4c-acdc-4a30-a71f-64f0b60f19f9"), false)) {
								// Each failure is caught per feature, so one broken site
								// collection does not stop the walk through the web application.
								try {
									// Hint the user we're running
									WriteVerbose("Resetting \"ZentaRel.RenmeTo.HelpConsumer\" feature on site \"" + (existingFeature.Parent as SPSite).Url + "\"");
									FeatureUtilities.ResetRibbonFeature((existingFeature.Parent as SPSite), false);
								}
								catch (Exception ex) {
									LoggingService.LogError(LoggingCategories.FeatureActivation, "Unable to activate feature at the site collection.", ex);
								}
								finally {
									// Disposal errors are logged separately, so a failed Dispose
									// neither hides the reset result nor ends the loop.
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
