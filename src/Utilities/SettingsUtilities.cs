using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.Xml;
using Microsoft.SharePoint.Utilities;
using ZentaRel.RenmeTo.Data;
using System.Web;
using Microsoft.SharePoint.WebControls;
using System.Globalization;
using System.Xml.Linq;

namespace ZentaRel.RenmeTo.Utilities
{
    /// <summary>
    /// Methods for managing the settings of the application.
    /// </summary>
    class SettingsUtilities
    {
        #region Methods

        /// <summary>
        /// Gets whether the sanitize injected content setting is disabled.
        /// </summary>
        /// <returns>True if the setting is disabled, otherwise False.</returns>
        public static bool GetIsSanitizeDisabled()
        {
            // See if we can find the value in the cache.
            string propertyValue = GeneralUtilities.GetCachedProperty("RenmeTo::DisableSanitize");
            bool retVal = false;
            // A cached string that does not parse falls through to the farm read.
            if (propertyValue != null && bool.TryParse(propertyValue, out retVal))
            {
                return retVal;
            }
            // On a cache miss, retVal stays false unless the farm property parses. A missing or
            // unparsable value is cached as False, so the farm is not read again until the entry
            // expires.
            SPSecurity.RunWithElevatedPrivileges(() =>
            {
                SPFarm farm = SPFarm.Local;
                if (farm.Properties.ContainsKey("RenmeTo::DisableSanitize") && farm.Properties["RenmeTo::DisableSanitize"] != null)
                {
                    if (bool.TryParse(farm.Properties["RenmeTo::DisableSanitize"].ToString(), out retVal))
                    {
                        GeneralUtilities.SetCachedProperty("RenmeTo::DisableSanitize", retVal.ToString(), 15);
                    }
                    else
                    {
                        GeneralUtilities.SetCachedProperty("RenmeTo::DisableSanitize", false.ToString(), 15);
                    }
                }
                else
                {
                    GeneralUtilities.SetCachedProperty("RenmeTo::DisableSanitize", false.ToString(), 15);
                }
            });
            return retVal;
        }

        /// <summary>
        /// Sets whether the sanitize injected content setting is disabled.
        /// </summary>
        /// <param name="disabled">True if the setting is disabled, otherwise False.</param>
        public static void SetIsSanitizeDisabled(bool disabled)
        {
            SPSecurity.RunWithElevatedPrivileges(() =>
            {
                SPFarm farm = SPFarm.Local;
                string propertyValue = disabled.ToString();
                farm.Properties["RenmeTo::DisableSanitize"] = propertyValue;
                // Update runs before the cache write, so if saving throws, the cached value is
                // left as it was.
                farm.Update();
                GeneralUtilities.SetCachedProperty("RenmeTo::DisableSanitize", propertyValue, 15);
            });
        }

        /// <summary>
        /// Gets whether the preview on hold feature is disabled.
        /// </summary>
        /// <returns>True if the setting is disabled, otherwise False.</returns>
        public static bool GetIsPreviewDisabled()
        {
            // See if we can find the value in the cache.
            string propertyValue = GeneralUtilities.GetCachedProperty("RenmeTo::DisablePreviewKey");
            bool retVal = false;
            if (propertyValue != null && bool.TryParse(propertyValue, out retVal))
            {
                return retVal;
            }

            // Same cache-then-farm pattern as GetIsSanitizeDisabled, under its own key.
            SPSecurity.RunWithElevatedPrivileges(() =>
            {
                SPFarm farm = SPFarm.Local;
                if (farm.Properties.ContainsKey("RenmeTo::DisablePreviewKey") && farm.Properties["RenmeTo::DisablePreviewKey"] != null)
                {
                    if (bool.TryParse(farm.Properties["RenmeTo::DisablePreviewKey"].ToString(), out retVal))
                    {
                        GeneralUtilities.SetCachedProperty("RenmeTo::DisablePreviewKey", retVal.ToString(), 15);
                    }
                    else
                    {
                        GeneralUtilities.SetCachedProperty("RenmeTo::DisablePreviewKey", false.ToString(), 15);
                    }
                }
                else
                {
                    GeneralUtilities.SetCachedProperty("RenmeTo::DisablePreviewKey", false.ToString(), 15);
                }
            });

            return retVal;
        }

        /// <summary>
        /// Sets whether the preview on hold feature is disabled.
        /// </summary>
        /// <param name="disabled">True if the setting is disabled, otherwise False.</param>
        public static void SetIsPreviewDisabled(bool disabled)
        {   
            SPSecurity.RunWithElevatedPrivileges(() =>
            {
                SPFarm farm = SPFarm.Local;
                string propertyValue = disabled.ToString();
                farm.Properties["RenmeTo::DisablePreviewKey"] = propertyValue;
                // Saved before caching, as in SetIsSanitizeDisabled.
                farm.Update();
                GeneralUtilities.SetCachedProperty("RenmeTo::DisablePreviewKey", propertyValue, 15);
            });       
        }

        /// <summary>
        /// Gets whether the browser user is editting.
        /// </summary>
        /// <returns>True if edit mode is enabled, otherwise False.</returns>
        public static bool IsInEditMode()
        {
            // Only the exact cookie value "true" counts; the comparison is case-sensitive. Without
            // an HTTP context the result is false.
            if (HttpContext.Current != null && HttpContext.Current.Request.Cookies["renmeToEditModeEnabled"] != null &&
                HttpContext.Current.Request.Cookies["renmeToEditModeEnabled"].Value == "true")
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Gets the EditInfo Object.  The edit info object encapsulates all information a client would need for modifying the data on the server.
        /// </summary>
        /// <returns>The EditInfo object.</returns>
        public static EditInfo GetEditInfo()
        {
            // Any of the local, web application hub and farm hub lists may be null when not
            // configured.
            EditInfo editInfo = new EditInfo(SettingsUtilities.GetRenmeToHelpProviderList(SPContext.Current.Site), SettingsUtilities.GetRenmeToHelpProviderWebApplicationHubList(SPContext.Current.Site), SettingsUtilities.GetRenmeToHelpProviderFarmHubList());

            // Drops the local list when it is the same list as either hub, so each list is offered
            // once. This runs before the next check, so the local list is compared with the web
            // application hub list as it was resolved, not after it may be cleared.
            if ((editInfo.LocalProviderList != null && editInfo.WebAppProviderList != null && editInfo.LocalProviderList.ID == editInfo.WebAppProviderList.ID) ||
                (editInfo.LocalProviderList != null && editInfo.FarmProviderList != null && editInfo.LocalProviderList.ID == editInfo.FarmProviderList.ID))
            {
                editInfo.LocalProviderList = null;
            }

            // When the web application hub and the farm hub are the same list, the farm entry is
            // kept and the web application entry is cleared.
            if (editInfo.FarmProviderList != null && editInfo.WebAppProviderList != null && editInfo.FarmProviderList.ID == editInfo.WebAppProviderList.ID)
            {
                editInfo.WebAppProviderList = null;
            }

            return editInfo;
        }

        public static bool GetDefaultInlineHelpState()
        {
            // The cached value is only a fallback. The farm property is read on every call and
            // replaces it whenever present, so the result is on only when the stored text is "on",
            // ignoring case.
            bool isOn = (GeneralUtilities.GetCachedProperty("RenmeTo::DefaultInlineHelpState") == GeneralUtilities.InlineHelpDefaultState.On.ToString().ToLower());
            SPSecurity.RunWithElevatedPrivileges(() =>
            {
                SPFarm farm = SPFarm.Local;
                if (farm.Properties.ContainsKey("RenmeTo::DefaultInlineHelpState") && farm.Properties["RenmeTo::DefaultInlineHelpState"] != null)
                {
                    isOn = (farm.Properties["RenmeTo::DefaultInlineHelpState"].ToString().ToLower() == GeneralUtilities.InlineHelpDefaultState.On.ToString().ToLower());
                    // Refreshes the cached state from the farm value with a duration of 60.
                    GeneralUtilities.SetCachedProperty("RenmeTo::DefaultInlineHelpState", (isOn ? GeneralUtilities.InlineHelpDefaultState.On.ToString().ToLower() : GeneralUtilities.InlineHelpDefaultState.Off.ToString().ToLower()), 60);
                }
            });

            return isOn;
        }

        public static void SetDefaultInlineHelpState(bool isOn)
        {
            SPSecurity.RunWithElevatedPrivileges(() =>
            {
                SPFarm farm = SPFarm.Local;
                // Stored and cached as the lowercased enum name, "on" or "off", which is the form
                // GetDefaultInlineHelpState compares against.
                string value = (isOn ? GeneralUtilities.InlineHelpDefaultState.On.ToString().ToLower() : GeneralUtilities.InlineHelpDefaultState.Off.ToString().ToLower());
                farm.Properties["RenmeTo::DefaultInlineHelpState"] = value;
                farm.Update();
                GeneralUtilities.SetCachedProperty("RenmeTo::DefaultInlineHelpState", value, 60);

            });
        }

        public static void GetTabLabelDesc(License license, uint lcid, out string tabLabel, out string tabDescription)
        {
            tabLabel = GeneralUtilities.GetCachedProperty("HelpTabLabel_" + lcid);
            tabDescription = GeneralUtilities.GetCachedProperty("HelpTabDescription_" + lcid);

            // The cache is used only when both label and description are non-empty. A locale whose
            // cached pair has an empty part is looked up again on each call.
            if (!string.IsNullOrEmpty(tabLabel) && !string.IsNullOrEmpty(tabDescription))
            {
                return;
            }

            tabLabel = GeneralUtilities.GetResourceString("HelpTabLabel", lcid);
            tabDescription = GeneralUtilities.GetResourceString("HelpTabDescription", lcid);

            // Express and ExpressTrial licenses always get the resource strings. The farm
            // overrides are not consulted and nothing is cached for them.
            if (license.LicenseType == LicenseType.Express || license.LicenseType == LicenseType.ExpressTrial)
            {
                return;
            }

            XElement element = null;

            SPSecurity.RunWithElevatedPrivileges(() =>
            {
                SPFarm farm = SPFarm.Local;
                if (farm.Properties.ContainsKey("RenmeTo::HelpTabLabelDescXml") && farm.Properties["RenmeTo::HelpTabLabelDescXml"] != null)
                {
                    string xml = farm.Properties["RenmeTo::HelpTabLabelDescXml"].ToString();
                    if (!string.IsNullOrEmpty(xml))
                    {
                        XDocument doc = XDocument.Parse(xml);
                        // An override is matched by its Locale attribute holding the lcid in
                        // decimal, so lcid 1033 matches Locale="1033".
                        element = doc.Descendants("TabOverride").Where(el => el.Attribute("Locale") != null && el.Attribute("Locale").Value == lcid.ToString()).FirstOrDefault();
                    }
                }
            });

            if (element != null)
            {
                // Label and description are overridden independently. A missing attribute keeps
                // the resource string.
                if (element.Attribute("Label") != null && element.Attribute("Label").Value != null)
                {
                    tabLabel = element.Attribute("Label").Value;
                }

                if (element.Attribute("Description") != null && element.Attribute("Description").Value != null)
                {
                    tabDescription = element.Attribute("Description").Value;
                }
            }

            // The result, overridden or not, is cached per lcid with a duration of 60.
            GeneralUtilities.SetCachedProperty("HelpTabLabel_" + lcid, tabLabel, 60);
            GeneralUtilities.SetCachedProperty("HelpTabDescription_" + lcid, tabDescription, 60);
        }

        public static void SetTabLabelDesc(uint lcid, string tabLabel, string tabDescription)
        {
            SPSecurity.RunWithElevatedPrivileges(() =>
            {
                SPFarm farm = SPFarm.Local;
                // This is the starting document when no overrides are stored yet. New TabOverride
                // elements are added under its root.
                string xml = "<TabOverrides />";
                if (farm.Properties.ContainsKey("RenmeTo::HelpTabLabelDescXml") && farm.Properties["RenmeTo::HelpTabLabelDescXml"] != null &&
                    !string.IsNullOrEmpty(farm.Properties["RenmeTo::HelpTabLabelDescXml"].ToString()))
                {
                    xml = farm.Properties["RenmeTo::HelpTabLabelDescXml"].ToString();
                }
                XDocument doc = XDocument.Parse(xml);

                XElement el = doc.Descendants("TabOverride").Where(ele => ele.Attribute("Locale") != null && ele.Attribute("Locale").Value == lcid.ToString()).FirstOrDefault();
                // An empty label removes this locale's existing override.
                if (el != null && string.IsNullOrEmpty(tabLabel))
                {
                    el.Remove();
                }
                else if (el == null)
                {
                    el = new XElement("TabOverride");
                    el.SetAttributeValue("Locale", lcid);
                    doc.Root.Add(el);
                }

                if (!string.IsNullOrEmpty(tabLabel))
                {
                    el.SetAttributeValue("Label", tabLabel);
                    // A null description makes SetAttributeValue remove the Description attribute,
                    // so GetTabLabelDesc then keeps the resource description.
                    el.SetAttributeValue("Description", tabDescription);
                }

                xml = doc.ToString();

                farm.Properties["RenmeTo::HelpTabLabelDescXml"] = xml;
                // The cache is written only after Update returns, so a failed save leaves the
                // cached pair unchanged.
                farm.Update();

                // The cache is written even for an empty label. GetTabLabelDesc ignores cached
                // pairs with an empty part, so that case falls back to a fresh lookup.
                GeneralUtilities.SetCachedProperty("HelpTabLabel_" + lcid, tabLabel, 60);
                GeneralUtilities.SetCachedProperty("HelpTabDescription_" + lcid, tabDescription, 60);
            });
        }

        public static SPList SetSiteAssetsList(SPSite site)
        {
            SPList list;
            // The site stays open, since the returned list belongs to its root web.
            SPSite altSite = new SPSite(site.ID);
            // EnsureSiteAssetsLibrary returns the root web's Site Assets library, creating it if
            // needed.
            list = altSite.RootWeb.Lists.EnsureSiteAssetsLibrary();
            // The list ID is recorded so that GetSiteAssetsList can open the list by ID on later
            // calls.
            GeneralUtilities.SetSitePropertyValue(altSite, "RenmeTo::SiteAssetsList", list.ID.ToString(), true);
            return list;
        }

        /// <summary>
        /// Gets the site assets list.
        /// </summary>
        /// <param name="site">The site to pull the site assets list from.</param>
        /// <returns>The SPList object for the site assets list.</returns>
        public static SPList GetSiteAssetsList(SPSite site)
        {
            string siteAssetsListId = GeneralUtilities.GetSitePropertyValue(site, "RenmeTo::SiteAssetsList", Guid.Empty.ToString());
            SPList siteAssetsList = null;
            // The string form of Guid.Empty is the default that means no list ID has been recorded
            // yet.
            if (siteAssetsListId == Guid.Empty.ToString())
            {
                siteAssetsList = SetSiteAssetsList(site);
            }

            if (siteAssetsList == null)
            {
                // A stored value that is not GUID text makes new Guid throw.
                siteAssetsList = site.RootWeb.Lists[new Guid(siteAssetsListId)];
            }

            return siteAssetsList;
        }

        public static void ClearHelpItemsFromCache(SPList list)
        {
            // Without an HTTP context there is no cache to reach, and nothing is removed.
            if (HttpContext.Current == null)
            {
                return;
            }

            // For a list with ID g the prefix is "RenmeTo::HelpItems::g::".
            string prefix = string.Format("{0}HelpItems::{1}::", "RenmeTo::", list.ID);
            List<string> keysToRemove = new List<string>();
            // Matching keys are collected first and removed after the loop, so the cache is not
            // changed while it is being enumerated.
            IDictionaryEnumerator enumerator = HttpContext.Current.Cache.GetEnumerator();
            while (enumerator.MoveNext())
            {
                if (enumerator.Key.ToString().StartsWith(prefix) && !keysToRemove.Contains(enumerator.Key.ToString()))
                {
                    keysToRemove.Add(enumerator.Key.ToString());
                }
            }

            foreach (string key in keysToRemove)
            {
                HttpContext.Current.Cache.Remove(key);
            }
        }

        /// <summary>
        /// Gets the RenmeTo help provider farm hub list.
        /// </summary>
        /// <returns>The RenmeTo help provider farm hub list.</returns>
        public static SPList GetRenmeToHelpProviderFarmHubList()
        {
            string siteURL = GetRenmeToHelpProviderFarmHubSiteUrl();
            // No farm hub configured, or a hub that cannot be found, gives null.
            if (string.IsNullOrEmpty(siteURL))
            {
                return null;
            }

            //Open the site and get its list
            using (SPSite site = new SPSite(siteURL))
            {
                return ListUtilities.FetchHelpProviderList(site);
            }
        }

        /// <summary>
        /// Gets the RenmeTo help provider web application hub list.
        /// </summary>
        /// <returns>The RenmeTo help provider web application hub list.</returns>
        public static SPList GetRenmeToHelpProviderWebApplicationHubList(SPSite site)
        {
            string siteURL = GetRenmeToHelpProviderWebApplicationHubSiteUrl(site);
            if (string.IsNullOrEmpty(siteURL))
            {
                return null;
            }

            //Open the site and get its list
            using (SPSite hubSite = new SPSite(siteURL))
            {
                return ListUtilities.FetchHelpProviderList(hubSite);
            }
        }

        /// <summary>
        /// Gets the RenmeTo help provider list.
        /// </summary>
        /// <returns>The RenmeTo help provider list.</returns>
        public static SPList GetRenmeToHelpProviderList(SPSite site)
        {
            SPList list;
            // Null unless the site is a provider site with its list present.
            if (IsRenmeToHelpProviderSite(site, out list))
            {
                return list;
            }
            return null;
        }

        /// <summary>
        /// Sets the help provider list's default and hover icon settings and saves them on the list root folder's properties.
        /// </summary>
        /// <param name="list">The help provider list.</param>
        /// <param name="defaultIcon">The URL for the default icon.</param>
        /// <param name="hoverIcon">The URL for the hover icon.</param>
        public static void SetHelpProviderListInlineHelpIconSettings(SPList list, string defaultIcon, string hoverIcon)
        {
            //Do nothing if the list is not specified.
            if (list == null)
            {
                return;
            }

            //Get the current settings.
            string currentDefaultIcon;
            string currentHoverIcon;
            // The current values are never null, because the getter fills in the built-in URLs. A
            // new value equal to the current effective value, ignoring case, is not written, and
            // that includes a built-in URL.
            GetHelpProviderListInlineHelpIconSettings(list, out currentDefaultIcon, out currentHoverIcon);

            //Clear the cache.
            GeneralUtilities.ClearCachedProperty("RenmeTo::HelpProviderListInlineHelpIconDefault", false);
            GeneralUtilities.ClearCachedProperty("RenmeTo::HelpProviderListInlineHelpIconHover", false);

            //Update the default icon setting.
            if (string.IsNullOrEmpty(defaultIcon) && list.RootFolder.Properties.ContainsKey("RenmeTo::HelpProviderListInlineHelpIconDefault"))
            {
                list.RootFolder.Properties.Remove("RenmeTo::HelpProviderListInlineHelpIconDefault");
            }
            else if (!string.IsNullOrEmpty(defaultIcon) && defaultIcon.ToLower() != currentDefaultIcon.ToLower())
            {
                list.RootFolder.Properties["RenmeTo::HelpProviderListInlineHelpIconDefault"] = defaultIcon;
            }

            //Update the hover icon setting.
            if (string.IsNullOrEmpty(hoverIcon) && list.RootFolder.Properties.ContainsKey("RenmeTo::HelpProviderListInlineHelpIconHover"))
            {
                list.RootFolder.Properties.Remove("RenmeTo::HelpProviderListInlineHelpIconHover");
            }
            else if (!string.IsNullOrEmpty(hoverIcon) && hoverIcon.ToLower() != currentHoverIcon.ToLower())
            {
                list.RootFolder.Properties["RenmeTo::HelpProviderListInlineHelpIconHover"] = hoverIcon;
            }

            //Update the list so that the settings are saved.
            list.RootFolder.Update();
        }

        /// <summary>
        /// Gets the help provider list's default and hover icon settings by looking into the local help provider list, if any, then the web application help provider hub, if any, then the farm help provider hub. If no settings are found, it returns the RenmeTo default help icons' URLs.
        /// </summary>
        /// <param name="defaultIcon">The URL for the default icon.</param>
        /// <param name="hoverIcon">The URL for the hover icon.</param>
        public static void GetHelpProviderListInlineHelpIconSettings(out string defaultIcon, out string hoverIcon)
        {
            //Get the settings from the cache.            
            defaultIcon = GeneralUtilities.GetCachedProperty("RenmeTo::HelpProviderListInlineHelpIconDefault" + SPContext.Current.Site.ID.ToString());
            // The cache key carries the site collection ID, so each site collection resolves its
            // own icons.
            if (!string.IsNullOrEmpty(defaultIcon))
            {
                hoverIcon = GeneralUtilities.GetCachedProperty("RenmeTo::HelpProviderListInlineHelpIconHover" + SPContext.Current.Site.ID.ToString());
                if (string.IsNullOrEmpty(hoverIcon))
                {
                    // A missing cached hover icon falls back to the default icon, not to the
                    // built-in hover image.
                    hoverIcon = defaultIcon;
                }

                return;
            }

            //Get the settings from the default.
            defaultIcon = SPUrlUtility.CombineUrl(SPContext.Current.Site.MakeFullUrl(SPContext.Current.Site.ServerRelativeUrl), SPUrlUtility.CombineUrl(GeneralUtilities.GetLayoutsFolder(), @"Images/ZentaRel.RenmeTo/helpicon.png"));
            hoverIcon = SPUrlUtility.CombineUrl(SPContext.Current.Site.MakeFullUrl(SPContext.Current.Site.ServerRelativeUrl), SPUrlUtility.CombineUrl(GeneralUtilities.GetLayoutsFolder(), @"Images/ZentaRel.RenmeTo/helpiconhover.png"));

            //Get the settings from the local help provider.
            SPList localProviderList = SettingsUtilities.GetRenmeToHelpProviderList(SPContext.Current.Site);
            // Each lookup overwrites both outs. A list without a setting resets them to the
            // built-in icon URLs, so those URLs remain when no level has a setting.
            if (localProviderList != null)
            {
                //If the settings are found in the local provider list, save them in the cache and do not continue to look in the other lists.
                if (!GetHelpProviderListInlineHelpIconSettings(localProviderList, out defaultIcon, out hoverIcon))
                {
                    GeneralUtilities.SetCachedProperty("RenmeTo::HelpProviderListInlineHelpIconDefault" + SPContext.Current.Site.ID.ToString(), defaultIcon, 60);
                    GeneralUtilities.SetCachedProperty("RenmeTo::HelpProviderListInlineHelpIconHover" + SPContext.Current.Site.ID.ToString(), hoverIcon, 60);
                    return;
                }
            }

            //Get the settings from the web application help provider hub.
            SPList webApplicationProviderHubList = SettingsUtilities.GetRenmeToHelpProviderWebApplicationHubList(SPContext.Current.Site);
            if (webApplicationProviderHubList != null)
            {
                //If the settings are found in the list, save them in the cache and do not continue to look in the other lists.
                if (!GetHelpProviderListInlineHelpIconSettings(webApplicationProviderHubList, out defaultIcon, out hoverIcon))
                {
                    GeneralUtilities.SetCachedProperty("RenmeTo::HelpProviderListInlineHelpIconDefault" + SPContext.Current.Site.ID.ToString(), defaultIcon, 60);
                    GeneralUtilities.SetCachedProperty("RenmeTo::HelpProviderListInlineHelpIconHover" + SPContext.Current.Site.ID.ToString(), hoverIcon, 60);
                    return;
                }
            }

            //Get the settings from the farm help provider hub.
            SPList farmProviderHubList = SettingsUtilities.GetRenmeToHelpProviderFarmHubList();
            // When the farm hub has no setting either, the built-in URLs are returned without
            // being cached, so every such call walks all three levels again.
            if (farmProviderHubList != null)
            {
                //No need to look anywhere else; if the settings are found in the list, save them in the cache.
                if (!GetHelpProviderListInlineHelpIconSettings(farmProviderHubList, out defaultIcon, out hoverIcon))
                {
                    GeneralUtilities.SetCachedProperty("RenmeTo::HelpProviderListInlineHelpIconDefault" + SPContext.Current.Site.ID.ToString(), defaultIcon, 60);
                    GeneralUtilities.SetCachedProperty("RenmeTo::HelpProviderListInlineHelpIconHover" + SPContext.Current.Site.ID.ToString(), hoverIcon, 60);
                    return;
                }
            }
        }

        /// <summary>
        /// Gets the help provider list's default and hover icon settings.
        /// </summary>
        /// <param name="list">The help provider list.</param>
        /// <param name="defaultIcon">The URL of the default icon.</param>
        /// <param name="hoverIcon">The URL of the hover icon.</param>
        public static bool GetHelpProviderListInlineHelpIconSettings(SPList list, out string defaultIcon, out string hoverIcon)
        {
            //Get the default settings.
            defaultIcon = SPUrlUtility.CombineUrl(SPContext.Current.Site.MakeFullUrl(SPContext.Current.Site.ServerRelativeUrl), SPUrlUtility.CombineUrl(GeneralUtilities.GetLayoutsFolder(), @"Images/ZentaRel.RenmeTo/helpicon.png"));
            hoverIcon = SPUrlUtility.CombineUrl(SPContext.Current.Site.MakeFullUrl(SPContext.Current.Site.ServerRelativeUrl), SPUrlUtility.CombineUrl(GeneralUtilities.GetLayoutsFolder(), @"Images/ZentaRel.RenmeTo/helpiconhover.png"));

            //Set the flag to return if the default setting is not found
            bool returnSetting = true;
            //Get the list settings.
            if (list.RootFolder.Properties.ContainsKey("RenmeTo::HelpProviderListInlineHelpIconDefault") && list.RootFolder.Properties["RenmeTo::HelpProviderListInlineHelpIconDefault"] != null)
            {
                defaultIcon = list.RootFolder.Properties["RenmeTo::HelpProviderListInlineHelpIconDefault"].ToString();
                //If the default setting is found, clear the flag to not return the setting, we need to look for the hover setting in the list.
                returnSetting = false;
                if (list.RootFolder.Properties.ContainsKey("RenmeTo::HelpProviderListInlineHelpIconHover") && list.RootFolder.Properties["RenmeTo::HelpProviderListInlineHelpIconHover"] != null)
                {
                    hoverIcon = list.RootFolder.Properties["RenmeTo::HelpProviderListInlineHelpIconHover"].ToString();
                }
            }

            // The result is inverted. True means this list has no default icon set and the caller
            // should keep looking. False means this list's values were used. A hover icon stored
            // without a default icon is ignored.
            return returnSetting;
        }

        public static bool GetHelpProviderListInlineHelpEnabledSetting(SPList list)
        {
            if (list == null)
            {
                return false;
            }

            bool value = true;
            if (list.RootFolder.Properties.ContainsKey("RenmeTo::IsInlineHelpEnabledKey"))
            {
                // A stored value that does not parse leaves value false, because bool.TryParse
                // sets its out argument to false on failure. Only a missing key gives the true
                // default.
                bool.TryParse(list.RootFolder.Properties["RenmeTo::IsInlineHelpEnabledKey"].ToString(), out value);
            }

            return value;
        }

        public static void SetHelpProviderListInlineHelpEnabledSetting(SPList list, bool enabled)
        {
            if (list == null)
            {
                return;
            }

            list.RootFolder.Properties["RenmeTo::IsInlineHelpEnabledKey"] = enabled.ToString();
            list.RootFolder.Update();

            // Clears under the name shared by the per-site keys that IsInlineHelpEnabled builds as
            // "RenmeTo::IsInlineHelpEnabledKey-" followed by the site ID.
            GeneralUtilities.ClearCachedProperty("RenmeTo::IsInlineHelpEnabledKey-", false);
        }

        /// <summary>
        /// Gets the help provider list's caching settings.
        /// </summary>
        /// <param name="list">The SPList of the provider.</param>
        /// <param name="duration">The duration, in minutes, of the cache.</param>
        /// <returns>True if caching is enabled, otherwise false.</returns>
        public static bool GetHelpProviderListCacheSettings(SPList list, out int duration)
        {
            duration = Constants.HelpProviderListDefaultCacheDuration;
            // A null list reports caching off, with the default duration.
            if (list == null)
            {
                return false;
            }

            bool cacheEnabled = true;
            if (list.RootFolder.Properties.ContainsKey("RenmeTo::HelpProviderListCacheEnabled"))
            {
                // As with the enabled flag elsewhere, a value that does not parse turns caching
                // off rather than keeping the true default.
                bool.TryParse(list.RootFolder.Properties["RenmeTo::HelpProviderListCacheEnabled"].ToString(), out cacheEnabled);
            }

            if (list.RootFolder.Properties.ContainsKey("RenmeTo::HelpProviderListCacheDuration"))
            {
                // An unparsable duration becomes 0 rather than the default, because int.TryParse
                // writes 0 on failure.
                int.TryParse(list.RootFolder.Properties["RenmeTo::HelpProviderListCacheDuration"].ToString(), out duration);
            }

            return cacheEnabled;
        }

        public static bool IsInlineHelpEnabled()
        {
            return SettingsUtilities.IsInlineHelpEnabled(SPContext.Current.Site);
        }

        public static bool IsInlineHelpEnabled(SPSite site)
        {
            // For a site with ID g the key is "RenmeTo::IsInlineHelpEnabledKey-g".
            string cacheKey = "RenmeTo::IsInlineHelpEnabledKey" + "-" + site.ID;
            string cachedStatus = GeneralUtilities.GetCachedProperty(cacheKey);
            bool isEnabled = false;
            if (!string.IsNullOrEmpty(cachedStatus) && bool.TryParse(cachedStatus, out isEnabled))
            {
                return isEnabled;
            }
            
            // Inline help is on only when the site property and every configured hub list agree.
            // The web application hub and then the farm hub can each switch it off, and a hub that
            // is not configured does not count. A site property that is not "true" or "false" (in
            // any case) makes bool.Parse throw.
            isEnabled = bool.Parse(GeneralUtilities.GetSitePropertyValue(site, "RenmeTo::IsInlineHelpEnabledKey", "true"));
            if (isEnabled)
            {
                SPList hubList = SettingsUtilities.GetRenmeToHelpProviderWebApplicationHubList(site);
                if (hubList != null)
                {
                    isEnabled = SettingsUtilities.GetHelpProviderListInlineHelpEnabledSetting(hubList);
                }
                if (isEnabled)
                {
                    hubList = SettingsUtilities.GetRenmeToHelpProviderFarmHubList();
                    if (hubList != null)
                    {
                        isEnabled = SettingsUtilities.GetHelpProviderListInlineHelpEnabledSetting(hubList);
                    }
                }
            }

            // The combined result is cached per site with a duration of 2, so a change on a hub
            // list can take that long to show. SetIsInlineHelpEnabledSetting clears this key
            // directly.
            GeneralUtilities.SetCachedProperty(cacheKey, isEnabled.ToString(), 2);

            return isEnabled;
        }

        /// <summary>
        /// Gets the value of the inline help enabled setting stored in the site settings.
        /// </summary>
        /// <param name="site">The site.</param>
        /// <returns>true if set, otherwise; false.</returns>
        public static bool GetIsInlineHelpEnabledSetting(SPSite site)
        {
            // This is the site setting alone. Unlike IsInlineHelpEnabled, hub lists are not
            // consulted.
            return bool.Parse(GeneralUtilities.GetSitePropertyValue(site, "RenmeTo::IsInlineHelpEnabledKey", "true"));
        }

        /// <summary>
        /// Sets the value of the is inline help enabled flag.
        /// </summary>
        /// <param name="site">The SPSite object.</param>
        /// <param name="enabled">The value for is inline help enabled;</param>
        public static void SetIsInlineHelpEnabledSetting(SPSite site, bool enabled)
        {
            GeneralUtilities.SetSitePropertyValue(site, "RenmeTo::IsInlineHelpEnabledKey", enabled.ToString(), true);
            // Clears this site's combined result so the next IsInlineHelpEnabled call recomputes
            // it instead of using the cached value.
            GeneralUtilities.ClearCachedProperty("RenmeTo::IsInlineHelpEnabledKey-" + site.ID, true);
        }

        /// <summary>
        /// Sets the help provider list's caching settings.
        /// </summary>
        /// <param name="list">The SPList of the provider.</param>
        /// <param name="enabled">Whether caching is enabled.</param>
        /// <param name="duration">The duration, in minutes, of the cache.</param>
        public static void SetHelpProviderListCacheSettings(SPList list, bool enabled, int duration)
        {
            if (list == null)
            {
                return;
            }

            list.RootFolder.Properties["RenmeTo::HelpProviderListCacheEnabled"] = enabled.ToString();
            // The duration is written with the invariant culture so its text does not depend on
            // the server culture.
            list.RootFolder.Properties["RenmeTo::HelpProviderListCacheDuration"] = duration.ToString(CultureInfo.InvariantCulture);
            list.RootFolder.Update();
        }

        public static bool GetHelpProviderListsInheritsHub(SPList list)
        {
            if (list == null)
            {
                return true;
            }
            if (list.RootFolder.Properties.ContainsKey("RenmeTo::HelpProviderListsInheritsHub"))
            {
                bool value = false;
                // Here a value that does not parse falls through to the true default, just like a
                // missing key or a null list.
                if (bool.TryParse(list.RootFolder.Properties["RenmeTo::HelpProviderListsInheritsHub"].ToString(), out value))
                {
                    return value;
                }
            }
            return true;
        }

        public static void SetHelpProviderListsInheritsHub(SPList list, bool inherits)
        {
            if (list == null)
            {
                return;
            }
            list.RootFolder.Properties["RenmeTo::HelpProviderListsInheritsHub"] = inherits.ToString();
            list.RootFolder.Update();
        }

        /// <summary>
        /// Determines whether the specified SPSite specifies a RenmeTo Help Provider Site.
        /// </summary>
        /// <param name="site">The SPSite being tested.</param>
        /// <returns><c>true</c> if the SPSite specifies a vaild Content Provider Site; otherwise, <c>false</c>.</returns>
        public static bool IsRenmeToHelpProviderSite(SPSite site)
        {
            SPList ribbonList = null;
            return IsRenmeToHelpProviderSite(site, out ribbonList);
        }

        /// <summary>
        /// Determines whether the specified SPSite specifies a RenmeTo Help Provider Site.
        /// </summary>
        /// <param name="site">The SPSite being tested.</param>
        /// <param name="ribbonList">The Ribbon List.</param>
        /// <returns><c>true</c> if the SPSite specifies a vaild Content Provider Site; otherwise, <c>false</c>.</returns>
        public static bool IsRenmeToHelpProviderSite(SPSite site, out SPList ribbonList)
        {
            ribbonList = null;
            Guid helpProviderSiteId = new Guid("{E4AF74B6-7610-4499-ADFE-E3EAB45B6450}");

            // A provider site needs both this feature activated on the site collection and the
            // help provider list present. If either is missing, the result is false and ribbonList
            // is null.
            if ((site.Features[helpProviderSiteId] != null))
            {
                LoggingService.LogMessage(LoggingCategories.General, string.Format("IsRenmeToHelpProviderSite(): Provider feature found in site {0}", site.Url));
                ribbonList = ListUtilities.FetchHelpProviderList(site);

                if (ribbonList != null)
                {
                    return true;
                }

                LoggingService.LogMessage(LoggingCategories.General, string.Format("IsRenmeToHelpProviderSite(): Ribbon list not found in site {0}", site.Url));
            }

            LoggingService.LogMessage(LoggingCategories.General, string.Format("IsRenmeToHelpProviderSite(): Provider feature not found in site {0}", site.Url));

            return false;
        }

        public static bool IsRenmeToHelpProviderFarmHubSite(SPSite site)
        {
            bool retVal = false;
            SPSecurity.RunWithElevatedPrivileges(() =>
            {
                SPFarm farm = SPFarm.Local;
                // When no hub is stored the result stays false.
                if (farm.Properties["RenmeTo::HelpProviderHubSite"] == null)
                {
                    return;
                }
                // The stored value must be GUID text, otherwise new Guid throws out of the
                // elevated block.
                Guid farmSiteId = new Guid(farm.Properties["RenmeTo::HelpProviderHubSite"].ToString());
                retVal = (farmSiteId == site.ID);
            });
            return retVal;
        }

        public static bool IsRenmeToHelpProviderWebAppHubSite(SPSite site)
        {
            bool retVal = false;
            SPSecurity.RunWithElevatedPrivileges(() =>
            {
                if (site.WebApplication.Properties["RenmeTo::HelpProviderHubSite"] == null)
                {
                    return;
                }
                Guid webAppSiteId = new Guid(site.WebApplication.Properties["RenmeTo::HelpProviderHubSite"].ToString());
                retVal = (webAppSiteId == site.ID);
            });
            return retVal;
        }

        /// <summary>
        /// Gets the farm-scoped RenmeTo help provider hub site's URL.
        /// </summary>
        /// <returns>The URL of the farm-scoped RenmeTo help provider hub site.</returns>
        public static string GetRenmeToHelpProviderFarmHubSiteUrl()
        {
            string url = null;
            SPSecurity.RunWithElevatedPrivileges(() =>
            {
                SPFarm farm = SPFarm.Local;
                if (farm.Properties["RenmeTo::HelpProviderHubSite"] == null)
                {
                    return;
                }
                Guid farmSiteId = new Guid(farm.Properties["RenmeTo::HelpProviderHubSite"].ToString());
                // The zone of the current site is used so the returned URL belongs to the zone the
                // user is browsing. Outside a SharePoint context the default zone is used.
                SPUrlZone urlZone = SPUrlZone.Default;
                if (SPContext.Current != null && SPContext.Current.Site != null)
                {
                    urlZone = SPContext.Current.Site.Zone;
                }
                // The outer try covers both opening attempts, so a hub site that cannot be found
                // from either attempt gives null instead of throwing.
                try
                {
                    try
                    {
                        using (SPSite hubSite = new SPSite(farmSiteId, urlZone))
                        {
                            url = hubSite.Url;
                        }
                    }
                    catch (ArgumentNullException)
                    {
                        // On ArgumentNullException the hub site is opened again without a zone.
                        using (SPSite hubSite = new SPSite(farmSiteId))
                        {
                            url = hubSite.Url;
                        }
                    }
                }
                catch (System.IO.FileNotFoundException ex)
                {
                    LoggingService.LogError(LoggingCategories.General, string.Format("Unable to locate the RenmeTo Farm Hub Site with ID {0}.", farmSiteId.ToString()), ex);
                    url = null;
                }
            });
            return url;
        }

        /// <summary>
        /// Sets the farm-scoped RenmeTo help provider hub site to the specified site.
        /// </summary>
        /// <param name="site">The SPSite to set as the provider hub.</param>
        public static void SetRenmeToHelpProviderFarmHubSiteUrl(SPSite site)
        {
            SPSecurity.RunWithElevatedPrivileges(() =>
            {
                SPFarm farm = SPFarm.Local;
                // A null site clears the farm hub setting.
                if (site == null)
                {
                    farm.Properties.Remove("RenmeTo::HelpProviderHubSite");
                }
                else
                {
                    farm.Properties["RenmeTo::HelpProviderHubSite"] = site.ID.ToString();
                }
                farm.Update();
            });
        }

        /// <summary>
        /// Gets the RenmeTo help provider hub site's URL for the webapp on which the current site is accessed.
        /// </summary>
        /// <param name="site">The site whose URL you want to grab to determine the web application.</param>
        /// <returns>The URL of the RenmeTo help provider hub site.</returns>
        public static string GetRenmeToHelpProviderWebApplicationHubSiteUrl(SPSite site)
        {
            string url = null;
            SPSecurity.RunWithElevatedPrivileges(() =>
            {
                SPWebApplication webApp = site.WebApplication;
                url = GetRenmeToHelpProviderWebApplicationHubSiteUrl(webApp);
            });
            return url;
        }

        /// <summary>
        /// Gets the RenmeTo help provider site's URL for the specified web application.
        /// </summary>
        /// <param name="webApp">The web application to grab the provider site for.</param>
        /// <returns>The URL of the RenmeTo help provider site.</returns>
        public static string GetRenmeToHelpProviderWebApplicationHubSiteUrl(SPWebApplication webApp)
        {
            string url = null;
            SPSecurity.RunWithElevatedPrivileges(() =>
            {
                if (webApp.Properties["RenmeTo::HelpProviderHubSite"] == null)
                {
                    return;
                }
                Guid webAppSiteId = new Guid(webApp.Properties["RenmeTo::HelpProviderHubSite"].ToString());
                // Same zone choice and fallback as the farm hub lookup.
                SPUrlZone urlZone = SPUrlZone.Default;
                if (SPContext.Current != null && SPContext.Current.Site != null)
                {
                    urlZone = SPContext.Current.Site.Zone;
                }
                try
                {
                    try
                    {
                        using (SPSite hubSite = new SPSite(webAppSiteId, urlZone))
                        {
                            url = hubSite.Url;
                        }
                    }
                    catch (ArgumentNullException)
                    {
                        using (SPSite hubSite = new SPSite(webAppSiteId))
                        {
                            url = hubSite.Url;
                        }
                    }
                }
                catch (System.IO.FileNotFoundException ex)
                {
                    LoggingService.LogError(LoggingCategories.General, string.Format("Unable to locate the RenmeTo Web Application Hub Site with ID {0}.", webAppSiteId.ToString()), ex);
                    url = null;
                }
            });
            return url;
        }

        /// <summary>
        /// Sets the RenmeTo help provider hub site to the specified site on the specified web application.
        /// </summary>
        /// <param name="site">The SPSite to set as the provider hub.</param>
        public static void SetRenmeToHelpProviderWebApplicationHubSiteUrl(SPSite site)
        {
            SPSecurity.RunWithElevatedPrivileges(() =>
            {
                // This overload always sets the hub. Clearing it goes through the overload that
                // takes a web application and a null site.
                SPWebApplication webApp = site.WebApplication;
                webApp.Properties["RenmeTo::HelpProviderHubSite"] = site.ID.ToString();
                webApp.Update();
            });
        }

        /// <summary>
        /// Sets the RenmeTo help provider hub site to the specified site on the specified web application.
        /// </summary>
        /// <param name="webApp">The SPWebApplication to set the provider site for.</param>
        /// <param name="site">The SPSite to set as the provider site.</param>
        public static void SetRenmeToHelpProviderWebApplicationHubSiteUrl(SPWebApplication webApp, SPSite site)
        {
            SPSecurity.RunWithElevatedPrivileges(() =>
            {
                // A null site clears this web application's hub setting.
                if (site == null)
                {
                    webApp.Properties.Remove("RenmeTo::HelpProviderHubSite");
                }
                else
                {
                    webApp.Properties["RenmeTo::HelpProviderHubSite"] = site.ID.ToString();
                }
                webApp.Update();
            });
        }

        public static string GetRenmeToContentProviderSiteUrl(int locale)
        {
            string url = null;
            SPSecurity.RunWithElevatedPrivileges(() =>
            {
                SPFarm farm = SPFarm.Local;

                // Nothing stored gives a null URL.
                if (farm.Properties["RenmeTo::ContentProviderHubSite"] == null || farm.Properties["RenmeTo::ContentProviderHubSite"].ToString() == string.Empty)
                {
                    return;
                }

                XmlDocument hubSitesSettingsXml = new XmlDocument();
                hubSitesSettingsXml.LoadXml(farm.Properties["RenmeTo::ContentProviderHubSite"].ToString());
                // A root with no children gives a null URL.
                if (hubSitesSettingsXml.DocumentElement == null || hubSitesSettingsXml.DocumentElement.ChildNodes.Count == 0)
                {
                    return;
                }

                // Lookup order is the exact locale, then an entry with IsDefault='True', then the
                // root's first child. The XPath comparison is case-sensitive, so only the "True"
                // written by bool.ToString marks a default.
                XmlElement settings = (XmlElement)hubSitesSettingsXml.SelectSingleNode(String.Format("//RibbonProviderHubSite[@Locale='{0}']", locale));

                if (settings == null)
                {
                    settings = (XmlElement)hubSitesSettingsXml.SelectSingleNode("//RibbonProviderHubSite[@IsDefault='True']");
                }

                if (settings == null && hubSitesSettingsXml.DocumentElement != null)
                {
                    settings = (XmlElement)hubSitesSettingsXml.DocumentElement.FirstChild;
                }

                if (settings != null)
                {
                    // SiteId must be GUID text, otherwise new Guid throws.
                    Guid siteId = new Guid((settings).GetAttribute("SiteId"));
                    SPUrlZone urlZone = SPUrlZone.Default;
                    if (SPContext.Current != null && SPContext.Current.Site != null)
                    {
                        urlZone = SPContext.Current.Site.Zone;
                    }
                    try
                    {
                        using (SPSite site = new SPSite(siteId, urlZone))
                        {
                            url = site.Url;
                        }
                    }
                    catch (ArgumentNullException)
                    {
                        using (SPSite site = new SPSite(siteId))
                        {
                            url = site.Url;
                        }
                    }
                }
            });
            return url;
        }

        public static void SetRenmeToContentProviderSiteUrl(SPSite site, int locale, bool isDefault)
        {
            SPSecurity.RunWithElevatedPrivileges(() =>
            {
                SPFarm farm = SPFarm.Local;

                // Create the XML document
                XmlDocument hubSitesSettingsXml = new XmlDocument();

                if (farm.Properties["RenmeTo::ContentProviderHubSite"] == null || farm.Properties["RenmeTo::ContentProviderHubSite"].ToString() == string.Empty)
                {
                    // When nothing is stored, an empty RibbonProviderHubSites root is created to
                    // hold the entries.
                    hubSitesSettingsXml.AppendChild(hubSitesSettingsXml.CreateElement("RibbonProviderHubSites"));
                }
                else
                {
                    hubSitesSettingsXml.LoadXml(farm.Properties["RenmeTo::ContentProviderHubSite"].ToString());
                }

                // Earlier defaults are reset first, so when the entry below is written as default
                // it is the only one marked "True".
                if (isDefault)
                {
                    //Reset last default
                    XmlNodeList lastDefaultSites = hubSitesSettingsXml.SelectNodes("//RibbonProviderHubSite[@IsDefault='True']");
                    if (lastDefaultSites != null)
                    {
                        foreach (XmlElement lastDefaultSite in lastDefaultSites)
                        {
                            // The lowercase "false" never matches the 'True' lookups.
                            lastDefaultSite.SetAttribute("IsDefault", "false");
                        }
                    }
                }

                // There is one entry per locale. An existing entry is reused and its attributes
                // are overwritten.
                XmlElement settings = (XmlElement)hubSitesSettingsXml.SelectSingleNode(String.Format("//RibbonProviderHubSite[@Locale='{0}']", locale));

                if (settings == null)
                {
                    settings = hubSitesSettingsXml.CreateElement("RibbonProviderHubSite");
                    if (hubSitesSettingsXml.DocumentElement != null)
                    {
                        hubSitesSettingsXml.DocumentElement.AppendChild(settings);
                    }
                }

                // A null site removes this locale's entry, including one just created above.
                // Earlier defaults are still reset when isDefault is true.
                if (site == null)
                {
                    if (hubSitesSettingsXml.DocumentElement != null)
                    {
                        hubSitesSettingsXml.DocumentElement.RemoveChild(settings);
                    }
                }
                else
                {
                    // Add to XML
                    settings.SetAttribute("Locale", locale.ToString(CultureInfo.InvariantCulture));
                    settings.SetAttribute("SiteId", site.ID.ToString());
                    settings.SetAttribute("IsDefault", isDefault.ToString());
                }

                // Save to properties
                farm.Properties["RenmeTo::ContentProviderHubSite"] = hubSitesSettingsXml.OuterXml;
                farm.Update();
            });
        }

        public static SPSite GetElevatedSite(SPSite site)
        {
            SPSite elevatedSite = null;
            SPSecurity.RunWithElevatedPrivileges(() =>
            {
                // An SPSite opened inside the elevated block keeps the elevated identity after the
                // block returns. The caller owns it and has to dispose it. The same zone keeps its
                // URLs matching the caller's site.
                elevatedSite = new SPSite(site.ID, site.Zone);
            });
            return elevatedSite;
        }

        public static SPSite GetElevatedContextSite()
        {
            SPSite site = null;
            if (SPContext.Current != null)
            {
                SPSecurity.RunWithElevatedPrivileges(() =>
                {
                    site = new SPSite(SPContext.Current.Site.ID, SPContext.Current.Site.Zone);
                });
            }
            else if (HttpContext.Current != null)
            {
                // With an HTTP context but no SharePoint context, the site is opened from the full
                // request URL, the authority followed by the raw path and query.
                string url = SPUrlUtility.CombineUrl(HttpContext.Current.Request.Url.GetLeftPart(UriPartial.Authority), HttpContext.Current.Request.RawUrl);
                SPSecurity.RunWithElevatedPrivileges(() =>
                {
                    site = new SPSite(url);
                    // The elevated site and a web from it are installed as the request's
                    // SharePoint context, so later SPContext.Current calls in this request
                    // resolve. The web is left open because the context refers to it.
                    SPControl.SetContextSite(HttpContext.Current, site);
                    SPWeb web = site.OpenWeb();
                    SPControl.SetContextWeb(HttpContext.Current, web);
                    HttpContext.Current.Items["Microsoft.SharePoint.SPServiceContext"] = SPServiceContext.GetContext(site);
                });
            }
            // Null when there is neither a SharePoint context nor an HTTP context.
            return site;
        }

        #endregion Methods 
    }
}
