/*
 * Handles a site-collection feature. On activation it checks the cached license, and on a first
 * deployment under an Express or ExpressTrial license it logs an error when the site is not the
 * help provider site; that check never stops activation. Deactivation deletes the
 * renmetowebpart.webpart template file from the root web's Web Part Gallery with elevated
 * privileges.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.SharePoint;
using ZentaRel.RenmeTo.Data;
using ZentaRel.RenmeTo.Utilities;
using SPSecurity = Microsoft.SharePoint.SPSecurity;

namespace ZentaRel.RenmeTo.FeatureReceivers
{
    [Guid("4c14f2ed-34f2-4feb-ac98-a162ded3d4c9")]
    public class HelpConsumerFeatureReceiver : FeatureReceiverBase
    {
        public HelpConsumerFeatureReceiver() : base(new Version(1, 0, 0, 0)) { }

        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            base.FeatureActivated(properties);

            License license = LicenseManagement.GetCachedLicense();
            // An invalid license returns before UpdateVersion, so the stamp is unchanged and the
            // first-deployment check runs again on a later activation.
            if (!LicenseManagement.IsLicenseValid(license))
            {
                LoggingService.LogError(LoggingCategories.Licensing, GeneralUtilities.GetResourceString("License_GenericInvalid"));
                return;
            }

            if (DeployedVersion < new Version(1, 0, 0, 0))
            {
                // Express and ExpressTrial licenses need this site to be the help provider site; otherwise
                // an error is only logged and activation continues.
                if (license.LicenseType == LicenseType.Express || license.LicenseType == LicenseType.ExpressTrial)
                {
                    // check that the current site is the help provider site
                    var site = (SPSite)properties.Feature.Parent;
                    SPList helpProviderList = null;
                    
                    if (!SettingsUtilities.IsRenmeToHelpProviderSite(site, out helpProviderList))
                    {
                        LoggingService.LogError(LoggingCategories.Licensing, GeneralUtilities.GetResourceString("HelpConsumerFeature_RenmeToExpressRequiresProviderError"));
                    }
                }
            }

            UpdateVersion(properties);
        }

        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            try
            {

                // A parent that is not an SPSite throws here and is caught by the handler below.
                var site = (SPSite)properties.Feature.Parent;

                Microsoft.SharePoint.SPSecurity.RunWithElevatedPrivileges(delegate ()
                {
                    // The site is reopened by ID inside the elevated delegate so that the gallery
                    // is reached with elevated rights; using disposes it.
                    using (var elevatedsite = new SPSite(site.ID))
                    {
                        var webpartGallery = elevatedsite.RootWeb.Lists["Web Part Gallery"];
                        // The name is compared in lower case, so any casing matches. ToList
                        // collects the files before any is deleted, so the gallery items are not
                        // changed while being enumerated.
                        var files =
                            (from SPListItem webPartTemplateFile in webpartGallery.Items
                             where webPartTemplateFile.File.Name.ToLower() == "renmetowebpart.webpart"
                             select webPartTemplateFile.File).ToList();

                        foreach (var file in files)
                        {
                            file.Delete();
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                // Only the failure is logged, so deactivation itself still completes.
                LoggingService.LogError(LoggingCategories.FeatureActivation, "Unable to delete RenmeToWebPart.webpart file from web part gallery.", ex);
            }
        }
    }
}
