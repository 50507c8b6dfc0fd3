/*
 * Categories passed to Tracer calls, such as Database or FeatureActivation, to label each log
 * entry; values run from 0 to 10.
 */
namespace ZentaRel.RenmeTo.Utilities
{
    public enum LoggingCategories
    {
        FeatureActivation = 0,
        ListProvisioning = 1,
        RibbonBuilder = 2,
        TrialCheck = 3,
        General = 4,
        Licensing = 5,
        Database = 6,
        Analytics = 7,
        AnalyticsJob = 8,
        Services = 9,
        Unknown = 10
    }
}
