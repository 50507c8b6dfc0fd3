/*
 * Describes one ribbon provider identified by web application, site, web and list Guids. On first
 * read it turns the web application and site Guids into URLs and keeps each result in a private
 * field.
 */
using System;
using System.Data.SqlClient;
using System.Web.Script.Serialization;
using ZentaRel.RenmeTo.Utilities;

namespace ZentaRel.RenmeTo.Data.ActivityData
{
    public class RibbonProvider
    {
        private string _webAppName;
        private string _siteUrl;

        [ScriptIgnore]
        public string Key
        {
            // Composite key of the four Guids in the order web application, site, web, list,
            // joined by underscores.
            get { return WebApplicationId + "_" + SiteId + "_" + WebId + "_" + ListId; }
        }

        [ScriptIgnore]
        public bool Modified { get; set; }

        public int RibbonProviderId { get; set; }
        public Guid WebApplicationId { get; set; }
        public Guid SiteId { get; set; }
        public Guid WebId { get; set; }
        public Guid ListId { get; set; }
        public bool IsFarmHub { get; set; }
        public bool IsWebApplicationHub { get; set; }

        public string WebApplicationName
        {
            get
            {
                try
                {
                    // A null or empty lookup result does not count as cached, so the lookup runs
                    // again on the next read.
                    if (String.IsNullOrEmpty(_webAppName))
                    {
                        _webAppName = Activity.GetWebApplicationUrl(WebApplicationId);
                    }

                    return _webAppName;
                }
                catch (Exception ex)
                {
                    // On failure the error is logged and the Guid text is returned instead. That
                    // fallback is not stored, so later reads try the lookup again.
                    LoggingService.LogError(LoggingCategories.Analytics, "Unable to retrieve web application URL: " + WebApplicationId.ToString(), ex);
                }

                return WebApplicationId.ToString();
            }
        }

        public string SiteUrl
        {
            get
            {
                try
                {
                    if (String.IsNullOrEmpty(_siteUrl))
                    {
                        // Follows the same caching and fallback rules as WebApplicationName, keyed
                        // by SiteId.
                        _siteUrl = Activity.GetSiteUrl(SiteId);
                    }

                    return _siteUrl;
                }
                catch (Exception ex)
                {
                    LoggingService.LogError(LoggingCategories.Analytics, "Unable to retrieve site URL: " + SiteId.ToString(), ex);
                }

                return SiteId.ToString();
            }
        }
    }
}
