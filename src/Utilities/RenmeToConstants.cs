/*
 * Setting keys for the Configuration store, read and written through ConfigurationManagement, plus
 * two query string parameter names.
 */
using ZentaRel.RenmeTo.Data;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace ZentaRel.RenmeTo.Utilities
{
    public class RenmeToConstants
    {
        /// <summary>
        /// Holds the LicenseType number as text.
        /// </summary>
        public const string SETTINGS_LICENSE_KEY = "Licensing_Key";
        /// <summary>
        /// A yyyy-MM-dd date written by EnableLicense for trial types.
        /// </summary>
        public const string SETTINGS_LICENSE_TRIAL_ENDDATE = "Licensing_Trial_EndDate";
        /// <summary>
        /// Written only for Standard, from the reference user count.
        /// </summary>
        public const string SETTINGS_LICENSE_USERS_ALLOWED = "Licensing_Users_Allowed";
        /// <summary>
        /// These two must hold integers, since EnableLicense parses them with GetValueInt.
        /// </summary>
        public const string SETTINGS_LICENSE_REFERENCE_DAYS = "Licensing_Reference_Days";
        public const string SETTINGS_LICENSE_REFERENCE_USERS = "Licensing_Reference_Users";
        public const string SETTINGS_WEB_APPS = "Licensing_WebAppUrls";
        public const string SETTINGS_ANALYTICS_GATHER_VOCALCLICKS = "Analytics_GatherVocalClicks";
        public const string SETTINGS_ANALYTICS_DISPLAY_VOCALCLICKS = "Analytics_DisplayVocalClicks";
        public const string SETTINGS_ANALYTICS_TRACK_CLICK_ON_RIBBON = "Analytics_TrackClickOnRibbon";
        public const string SETTINGS_ANALYTICS_TRACK_CLICK_OUTSIDE_RIBBON = "Analytics_TrackClickOutsideRibbon";
        public const string SETTINGS_ANALYTICS_USE_SOUND_ON_NOTIFICATION = "Analytics_UseSoundOnNotification";
        public const string SETTINGS_ANALYTICS_USE_SOUND_ON_NOTIFICATION_SUGGEST_SEARCH_ON_EMPTY = "Analytics_UseSoundOnNotificationSuggestSearchOnEmpty";

        public const string ID_QUERY_STRING = "ID";
        public const string ROOTFOLDER_QUERY_STRING = "RootFolder";
    }
}
