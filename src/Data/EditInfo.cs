/*
 * Decides whether the current user may edit each of three provider lists: local, web application
 * and farm, as passed to the constructor. All three checks share CanEdit. It treats editing as
 * being a site collection administrator of the site that owns the list, and keeps the answer in a
 * per-user cache.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Client;
using ZentaRel.RenmeTo.Utilities;

namespace ZentaRel.RenmeTo.Data {
    public class EditInfo {
        public EditInfo(SPList localProviderList, SPList webAppProviderList, SPList farmProviderList) {
            LocalProviderList = localProviderList;
            WebAppProviderList = webAppProviderList;
            FarmProviderList = farmProviderList;
        }

        public SPList LocalProviderList { get; set; }
        public SPList WebAppProviderList { get; set; }
        public SPList FarmProviderList { get; set; }

        public bool CanEditLocalProviderList() {
            return CanEdit(LocalProviderList);
        }

        public bool CanEditWebAppProviderList() {
            return CanEdit(WebAppProviderList);
        }

        public bool CanEditFarmProviderList() {
            return CanEdit(FarmProviderList);
        }

        /// <summary>
        /// Returns false rather than throwing: for a null list, outside a request context, without
        /// a current user or user token, and for any exception, which is logged.
        /// </summary>
        private static bool CanEdit(SPList list) {
            try {
                if (list == null) {
                    return false;
                }

                if (SPContext.Current == null || SPContext.Current.Web == null || SPContext.Current.Web.CurrentUser == null) {
                    return false;
                }

                if (SPContext.Current == null || SPContext.Current.Site == null || SPContext.Current.Site.UserToken == null) {
                    return false;
                }

                // The result is cached per user and list for 60 minutes, stored as the text "True"
                // or "False".
                string cacheKey = "CanEdit::" + SPContext.Current.Web.CurrentUser.LoginName + "_" + list.ID.ToString();
                string cachedProperty = GeneralUtilities.GetCachedProperty(cacheKey);
                bool canEdit = false;
                // A cached value that does not parse as "True" or "False" is ignored and the check
                // runs again.
                if (!string.IsNullOrEmpty(cachedProperty) && bool.TryParse(cachedProperty, out canEdit)) {
                    return canEdit;
                }

                // The owning site collection is opened in the request's zone with the current
                // user's token. IsSiteAdmin on its root web therefore describes that user, not the
                // process identity, even when the list lives in another site collection.
                using (SPSite site = new SPSite(list.ParentWeb.Site.ID, SPContext.Current.Site.Zone, SPContext.Current.Site.UserToken)) {
                    using (SPWeb web = site.RootWeb) {
                        canEdit = web.CurrentUser.IsSiteAdmin;
                    }
                }

                GeneralUtilities.SetCachedProperty(cacheKey, canEdit.ToString(), 60);
                return canEdit;
            }
            catch (Exception ex) {
                ZentaRel.RenmeTo.Utilities.LoggingService.LogError(ZentaRel.RenmeTo.Utilities.LoggingCategories.General, "An error occurred trying to determine whether the user can edit the list: " + list.ID.ToString(), ex);
                return false;
            }
        }
    }
}
