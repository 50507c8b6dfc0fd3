/*
 * Sets the product license. EnableLicense saves the LicenseType number, then writes the trial end
 * date or the allowed user count that the type needs, and EnableTrial starts an ExpressTrial. Any
 * exception is logged and swallowed, so the caller gets no signal and writes already made stay in
 * place.
 */
using ZentaRel.RenmeTo.Data;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using System;
using System.Web;

namespace ZentaRel.RenmeTo.Utilities
{
    public class FeatureManagement
    {
        public static void EnableTrial()
        {
            EnableLicense(LicenseType.ExpressTrial);
        }

        public static void EnableLicense(LicenseType licenseType)
        {
            try
            {
                Tracer.Info(LoggingCategories.FeatureActivation, $"Enabling license {licenseType}");

                // The license key is written first. If reading the reference settings below fails,
                // the key stays saved without an end date or user count.
                ConfigurationManagement.SetValue(RenmeToConstants.SETTINGS_LICENSE_KEY, ((int)licenseType).ToString());

                // Both reference values are parsed for every type, so a missing or non-numeric one
                // fails even Express or Enterprise.
                int referenceDays = ConfigurationManagement.GetValueInt(RenmeToConstants.SETTINGS_LICENSE_REFERENCE_DAYS);
                int referenceUsers = ConfigurationManagement.GetValueInt(RenmeToConstants.SETTINGS_LICENSE_REFERENCE_USERS);

                switch (licenseType)
                {
                    case LicenseType.ExpressTrial:
                        // The end date is the server's local date plus the reference days, stored
                        // as yyyy-MM-dd. With 30 days, activation on the 1st of a 31-day month
                        // ends on the 31st.
                        DateTime trialEndDate = DateTime.Now.Date.AddDays(referenceDays);
                        Utilities.ConfigurationManagement.SetValue(Utilities.RenmeToConstants.SETTINGS_LICENSE_TRIAL_ENDDATE, trialEndDate.ToString("yyyy-MM-dd"));
                        break;

                    case LicenseType.StandardTrial:
                        trialEndDate = DateTime.Now.Date.AddDays(referenceDays);
                        Utilities.ConfigurationManagement.SetValue(Utilities.RenmeToConstants.SETTINGS_LICENSE_TRIAL_ENDDATE, trialEndDate.ToString("yyyy-MM-dd"));
                        break;

                    case LicenseType.Standard:
                        // Only Standard stores a user count. Express and Enterprise change nothing
                        // beyond the key.
                        Utilities.ConfigurationManagement.SetValue(Utilities.RenmeToConstants.SETTINGS_LICENSE_USERS_ALLOWED, referenceUsers.ToString());
                        break;

                    case LicenseType.EnterpriseTrial:
                        trialEndDate = DateTime.Now.Date.AddDays(referenceDays);
                        Utilities.ConfigurationManagement.SetValue(Utilities.RenmeToConstants.SETTINGS_LICENSE_TRIAL_ENDDATE, trialEndDate.ToString("yyyy-MM-dd"));
                        break;

                    case LicenseType.Enterprise:
                        break;

                    default:
                        break;
                }

                Tracer.Verbose(LoggingCategories.FeatureActivation, $"Enabling license {licenseType} completed ");

            }
            catch (Exception ex)
            {
                Tracer.Error(LoggingCategories.FeatureActivation, $"Error while enabling {licenseType.ToString()} license");
                Tracer.TraceException(ex);
            }
        }
    }
}
