/*
 * Serves inline help items for a source. It checks the cached license and returns an empty list
 * when the license is not valid. Otherwise it asks the ribbon builder for the items. Errors are
 * logged and then passed on.
 */
using System;
using System.Collections.Generic;

using Microsoft.SharePoint.Utilities;

using ZentaRel.RenmeTo.Data;
using ZentaRel.RenmeTo.Utilities;
using System.ServiceModel.Activation;
using Microsoft.SharePoint.Client.Services;
using System.ServiceModel;

namespace ZentaRel.RenmeTo.Services
{
    /// <summary>
    /// Unhandled exceptions are turned into JSON faults by the error handler that
    /// RenmeToServiceBehavior installs, so callers get an HTTP 500 with a message body.
    /// </summary>
    [ServiceBehavior(IncludeExceptionDetailInFaults = false)]
    [BasicHttpBindingServiceMetadataExchangeEndpoint]
    [RenmeToServiceBehavior]
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Required)]
    public class InlineHelpService : IInlineHelpService
    {
        public List<InlineHelpItem> GetHelpItems(string source)
        {
            using (new SPMonitoredScope("RenmeTo Inline Help Service - GetHelpItems()"))
            {
                try
                {
                    var licenseData = LicenseManagement.GetCachedLicense();
                    if (!LicenseManagement.IsLicenseValid(licenseData)) 
                    { 
                        return new List<InlineHelpItem>(); 
                    }

                    var results = RibbonBuilder.GetInlineHelpItems(licenseData, source);
                    if (results == null)
                    {
                        // Replacing a null result with an empty list means the caller never
                        // receives null on the success path.
                        results = new List<InlineHelpItem>();
                    }
                    return results;
                }
                catch (Exception ex)
                {
                    LoggingService.LogError(LoggingCategories.Analytics, "Unable to retrieve inline help data.", ex);
                    // The bare throw keeps the original stack trace. It lets the installed error
                    // handler turn the exception into the HTTP 500 reply after it has been logged
                    // here.
                    throw;
                }
            }
        }
    }
}
