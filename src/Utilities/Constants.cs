/*
 * Shared compile-time constants: key names that all start with the CacheKey prefix, the help
 * list's title, URL and field names, two feature identifiers, resource keys, help item metadata
 * property names, default media sizes and a help catalog request format. Because these are const,
 * each value is copied into the code that uses it when that code is compiled.
 */
namespace ZentaRel.RenmeTo.Utilities
{
    class Constants
    {
        /// <summary>
        /// Prefix joined onto every key built from it, e.g. SiteAssetsListKey becomes
        /// "RenmeTo::SiteAssetsList"; changing it changes the text of all those keys at once.
        /// </summary>
        public const string CacheKey = "RenmeTo::";

        public const string SiteAssetsListKey = CacheKey + "SiteAssetsList";
        public const string TrialStartDateKey = CacheKey + "TrialStartDate";
        public const int TrialDays = 30;
        public const string LicenseKeyCacheKey = CacheKey + "LicenseKey";
        public const string ServerNamesKey = CacheKey + "ServerNames";


        public const string RenmeToHelpProviderListTitle = "RenmeTo Help Items";
     
        public const string RenmeToHelpProviderListUrl = "Lists/RenmeToHelpItems";
        public const string RenmeToHelpProviderField_Selector = "RenmeToSelector";

        public const  string RenmeToHelpProviderField_Scope = "RenmeToScope";
        public const string RenmeToHelpProviderField_MetadataXml = "RenmeToMetadataXml";
        public const string RenmeToHelpProviderField_Size = "RenmeToSize";
        public const string RenmeToHelpProviderField_Icon = "RenmeToIcon";
        public const string RenmeToHelpProviderField_Permissions = "RenmeToPermissions";

        /// <summary>
        /// Title, Created and Modified have no RenmeTo prefix, unlike the other field names here,
        /// which all begin with RenmeTo.
        /// </summary>
        public const string RenmeToHelpProviderField_Title = "Title";
        public const string RenmeToHelpProviderField_UniqueId = "RenmeToUniqueId";
        public const string RenmeToHelpProviderField_Xml = "RenmeToXml";
        public const string RenmeToHelpProviderField_Created = "Created";
        public const string RenmeToHelpProviderField_Modified = "Modified";
        public const string HelpProviderHubSiteKey = CacheKey + "HelpProviderHubSite";
        public const string ContentProviderHubSiteKey = CacheKey + "ContentProviderHubSite";
        public const string HelpProviderListsInheritsHubKey = CacheKey + "HelpProviderListsInheritsHub";
        public const string HelpProviderListCacheEnabledKey = CacheKey + "HelpProviderListCacheEnabled";
        public const string HelpProviderListCacheDurationKey = CacheKey + "HelpProviderListCacheDuration";
        /// <summary>
        /// Unlike most keys, its text ends in "Key", giving "RenmeTo::IsInlineHelpEnabledKey";
        /// DisablePreviewKey does the same, so keep the text unchanged if the constant is renamed.
        /// </summary>
        public const string IsInlineHelpEnabledKey = CacheKey + "IsInlineHelpEnabledKey";
        public const string DefaultInlineHelpStateKey = CacheKey + "DefaultInlineHelpState";
        public const string DisableSanitizeKey = CacheKey + "DisableSanitize";
        public const string DisablePreviewKey = CacheKey + "DisablePreviewKey";
        public const int HelpProviderListDefaultCacheDuration = 5;

        public const string HelpProviderListInlineHelpIconDefaultKey = CacheKey + "HelpProviderListInlineHelpIconDefault";
        public const string HelpProviderListInlineHelpIconHoverKey = CacheKey + "HelpProviderListInlineHelpIconHover";
        /// <summary>
        /// Feature identifiers are held as GUID strings, so callers that need a Guid must parse
        /// them.
        /// </summary>
        public const string FeatureIdHelpConsumer = "4a2b3e4c-acdc-4a30-a71f-64f0b60f19f9";
        public const string FeatureIdHelpProvider = "e4af74b6-7610-4499-adfe-e3eab45b6450";
        public const string ResourceKeyHelpTabLabel = "HelpTabLabel";
        public const string ResourceKeyHelpTabDescription = "HelpTabDescription";
        public const string HelpTabLabelDescXmlKey = CacheKey + "HelpTabLabelDescXml";
        public const int DefaultMediaPageWidth = 575;
        public const int DefaultMediaPageHeight = 475;
        public const string ConnectionStringStagingKey = CacheKey + "StagingDatabaseConnectionString";
        public const string ConnectionStringWarehouseKey = CacheKey + "WarehouseDatabaseConnectionString";
        public const string AnalyticsEnabledKey = CacheKey + "AnalyticsEnabled";
        /// <summary>
        /// There are two regular expression property names, one for the help tab and one for inline
        /// help.
        /// </summary>
        public const string HelpItemMetadataProperty_RegularExpressionHelpTab = "RegularExpression";
        public const string HelpItemMetadataProperty_RegularExpressionInlineHelp= "RegularExpressionInlineHelp";
        public const string HelpItemMetadataProperty_Sequence = "Sequence";
        public const string HelpItemMetadataProperty_AutoShowOnView = "AutoShowOnView";
        public const string HelpItemMetadataProperty_AutoShowOnViewAfter = "AutoShowOnViewAfter";

        /// <summary>
        /// Composite format string with two placeholders, {0} for the locale and {1} for the
        /// version query value, meant to be filled by string.Format.
        /// </summary>
        public const string RenmeToGetLiteHelpItemsEndPoint = "https://www.helpcatalog.example/HelpCatalog.svc/GetLiteHelpItems?locale={0}&version={1}";
    }
}
