using System;
using Microsoft.SharePoint;
using System.Diagnostics.CodeAnalysis;

namespace ZentaRel.RenmeTo.Utilities
{
    internal class FeatureUtilities
    {
        /// <summary>
        /// Resets the RenmeTo feature at the specified site scope.  Removes and adds the feature.
        /// </summary>
        /// <param name="site">The SPSite to perform the reset at.</param>
        /// <param name="enableIfDisabled">True to enable the feature if it is disabled.</param>
        public static void ResetRibbonProviderFeature(SPSite site, bool enableIfDisabled)
        {
            Guid featureId = new Guid("e4af74b6-7610-4499-adfe-e3eab45b6450");
            // The state is read before deactivating; afterwards the feature is always absent, so
            // this snapshot decides whether it comes back.
            bool featureWasEnabled = (site.Features[featureId] != null);
            // In order to re-activate, we first need to de-activate
            SetFeature(site, featureId, false);
            // A feature that was off stays off unless enableIfDisabled is true.
            if (featureWasEnabled || enableIfDisabled == true)
            {
                // Reactivate the feature
                SetFeature(site, featureId, true);
            }
        }

        /// <summary>
        /// Activates or Deactivates the Ribbon Provider feature at the specified site scope.
        /// </summary>
        /// <param name="site">An SPSite object that represents the site to perform the operation on.</param>
        /// <param name="activate">True to activate the feature, false to deactivate it.</param>
        public static void SetRibbonProviderFeature(SPSite site, bool activate)
        {
            Guid featureId = new Guid("e4af74b6-7610-4499-adfe-e3eab45b6450");
            SetFeature(site, featureId, activate);
        }

        /// <summary>
        /// Resets the RenmeTo Ribbon feature at the specified site scope.  Removes and adds the feature.
        /// </summary>
        /// <param name="site">The SPSite to perform the reset at.</param>
        /// <param name="enableIfDisabled">True to enable the feature if it is disabled.</param>
        public static void ResetRibbonFeature(SPSite site, bool enableIfDisabled)
        {
            Guid featureId = new Guid("4a2b3e4c-acdc-4a30-a71f-64f0b60f19f9");
            // The state must be read before SetFeature removes the feature, otherwise it would
            // always read as absent.
            bool featureWasEnabled = (site.Features[featureId] != null);
            // In order to re-activate, we first need to de-activate
            SetFeature(site, featureId, false);
            // Same rule as the provider reset: previously active features are always restored,
            // inactive ones only on request.
            if (featureWasEnabled || enableIfDisabled == true)
            {
                // Reactivate the feature
                SetFeature(site, featureId, true);
            }
        }

        /// <summary>
        /// Activates or Deactivates the Ribbon feature at the specified site scope.
        /// </summary>
        /// <param name="site">An SPSite object that represents the site to perform the operation on.</param>
        /// <param name="activate">True to activate the feature, false to deactivate it.</param>
        public static void SetRibbonFeature(SPSite site, bool activate)
        {
            Guid featureId = new Guid("4a2b3e4c-acdc-4a30-a71f-64f0b60f19f9");

            SetFeature(site, featureId, activate);
        }

        /// <summary>
        /// Activates or Deactivates a SharePoint Feature at the specified site scope.
        /// </summary>
        /// <param name="site">An SPSite object that represents the site to perform the operation on.</param>
        /// <param name="featureId">The GUID Id of the Feature to activate or deactivate.</param>
        /// <param name="activate">True to activate the feature (if its not already), false to deactivate it.</param>
        public static void SetFeature(SPSite site, Guid featureId, bool activate)
        {
            if (site.Features[featureId] == null && activate == true)
            {
                try
                {
                    // Activate the Feature
                    LoggingService.LogMessage(LoggingCategories.FeatureActivation, "FeatureUtilities.SetFeature(): Activating feature at: " + site.Url);
                    // force false: activation goes through the normal checks rather than being
                    // forced.
                    site.Features.Add(featureId, false);
                }
                catch (Exception e)
                {
                    LoggingService.LogError(LoggingCategories.FeatureActivation, e);
                }
            }
            else if (site.Features[featureId] != null && activate == false)
            {
                try
                {
                    // De-activate the Feature
                    LoggingService.LogMessage(LoggingCategories.FeatureActivation, "FeatureUtilities.SetFeature(): Deactivating feature at: " + site.Url);
                    // force true lets deactivation go ahead even when the feature cannot be
                    // cleanly deactivated.
                    site.Features.Remove(featureId, true);
                }
                catch (Exception e)
                {
                    LoggingService.LogError(LoggingCategories.FeatureActivation, e);
                }
            }
        }
    }
}
