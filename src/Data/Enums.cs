/*
 * Enumerations for license tiers, server restriction modes and SharePoint versions.
 * FeatureManagement.EnableLicense saves a LicenseType as its integer, so these numbers must stay
 * fixed.
 */
namespace ZentaRel.RenmeTo.Data
{
    public enum LicenseType
    {
        ExpressTrial = 0,
        Express = 1,
        StandardTrial = 2,
        Standard = 3,
        EnterpriseTrial = 4,
        Enterprise = 5
    }

    public enum ServerRestrictionType
    {
        Unrestricted = 0,
        Restricted = 1,
        ServerNames = 2
    }

    public enum SharePointVersion
    {
        All = 0,
        SharePoint2010 = 1,
        SharePoint2013 = 2,
        Office365 = 3,
        SharePoint2016 = 4
    }
}
