using System;
using System.Runtime.InteropServices;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Administration.Claims;
using ZentaRel.RenmeTo.Data;
using ZentaRel.RenmeTo.Utilities;

namespace ZentaRel.RenmeTo.FeatureReceivers
{
    [Guid("652733cc-71f3-46cc-a2f9-c08732e2b8c2")]
    public class StaplerFeatureReceiver : FeatureReceiverBase
    {
        public StaplerFeatureReceiver() : base(new Version(1, 0, 0, 0)) { }

        /// <summary>
        /// Check the activation of a feature.
        /// </summary>
        /// <param name="properties"></param>
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            base.FeatureActivated(properties);

            // check to see if the license has been set
            var license = LicenseManagement.GetLicense();
            if (license == null)
            {
                // before any other check, we check to see if the license has not been set, so we use the default trial key
                LicenseManagement.SetDefaultTrialKey();
            }
            else if (!LicenseManagement.IsNotExpired(license))
            {
                if (license.IsTrial)
                {
                    LoggingService.LogError(LoggingCategories.Licensing, GeneralUtilities.GetResourceString("TrialPeriodExpiredMessage"));

                }
                else
                {
                    LoggingService.LogError(LoggingCategories.Licensing, GeneralUtilities.GetResourceString("LicenseExpiredMessage"));
                }
            }

            UpdateVersion(properties);
        }
    }
}
