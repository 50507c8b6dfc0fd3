/*
 * A cmdlet for farm administrators that lists each site collection where the query finds the
 * feature with helpProviderFeatureId, flagging whether it is the farm hub or the web application
 * hub. Each site from the query is disposed after use. A failure on one site is written as an
 * error and the loop moves on, while a failure in the query itself ends the loop. Whatever was
 * gathered is written out at the end, even after errors.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.PowerShell;
using ZentaRel.RenmeTo.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;

namespace ZentaRel.RenmeTo.Cmdlets
{
    /// <summary>
    /// Returns a list of RenmeTo HelpProvider sites.
    /// </summary>
    /// <remarks>
    /// Example returns a list of RenmeTo HelpProvider sites
    ///     PS C:\>Get-RenmeToHelpProviderSite
    /// 
    /// </remarks>
    [Cmdlet(VerbsCommon.Get, "RenmeToHelpProviderSite", SupportsShouldProcess = false), SPCmdlet(RequireLocalFarmExist = true, RequireUserMachineAdmin = false, RequireUserFarmAdmin = true)]
    public class SPCmdletGetHelpProviderSite : SPCmdlet
    {
        /// <summary>
        /// Processes the record.
        /// </summary>
        protected override void InternalProcessRecord()
        {
            // Results gather here so they can be written at the end even when an error stops the
            // loop partway.
            var collection = new List<Details>();

            try
            {
                var helpProviderFeatureId = new Guid("e4af74b6-7610-4499-adfe-e3eab45b6450");

                foreach(var feature in SPWebService.QueryFeaturesInAllWebServices(helpProviderFeatureId, false))
                {
                    var site = feature.Parent as SPSite;

                    if (site != null)
                    {
                        using (site)
                        {
                            try
                            {
                                // The feature is looked up again on the site, and only sites where
                                // it is present are listed.
                                if (site.Features[helpProviderFeatureId] != null)
                                {
                                    bool isRenmeToHelpFarmHubSite = SettingsUtilities.IsRenmeToHelpProviderFarmHubSite(site);
                                    bool isRenmeToHelpWebAppHubSite = SettingsUtilities.IsRenmeToHelpProviderWebAppHubSite(site);

                                    collection.Add(new Details
                                    {
                                        Url = site.Url,
                                        IsWebAppHub = isRenmeToHelpWebAppHubSite,
                                        IsFarmHub = isRenmeToHelpFarmHubSite
                                    });
                                }
                            }
                            catch (Exception exception)
                            {
                                // The site goes into the error record as its target object, so the
                                // user can see which site failed.
                                this.WriteError(new ErrorRecord(exception, null, ErrorCategory.NotSpecified, site));
                            }
                        }
                    }
                }
            }
            catch(Exception exception)
            {
                this.WriteError(new ErrorRecord(exception, null, ErrorCategory.NotSpecified, this));
            }
            
            // Each entry becomes an anonymous object with Url, IsWebAppHub and IsFarmHub. The true
            // flag enumerates the sequence so that each site is a separate pipeline object.
            this.WriteObject(collection.Select(detail => new {detail.Url, detail.IsWebAppHub, detail.IsFarmHub }), true);
        }

        class Details
        {
            public string Url { get; set; }

            public bool IsWebAppHub { get; set; }

            public bool IsFarmHub { get; set; }
        }
    }
}
