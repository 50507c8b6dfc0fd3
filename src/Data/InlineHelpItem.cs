/*
 * Builds the serializable form of a help entry from a RibbonItem. It copies the item's provider
 * location, display fields and auto-show settings. The item's multi-choice selector value is split
 * into separate selectors, and each one is passed through FixInvalidSelector. An edit-page URL is
 * built from the provider web URL. The parameterless constructor leaves everything at its default
 * except Selectors, which it sets to an empty list, for serializers or callers that fill the
 * object themselves.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using ZentaRel.RenmeTo.Utilities;
using Microsoft.SharePoint.Utilities;

namespace ZentaRel.RenmeTo.Data {
    [Serializable]
    [DataContract]
    public class InlineHelpItem {

        public InlineHelpItem() {
            // Selectors starts as an empty list rather than null, so callers can add to it without
            // a null check.
            this.Selectors = new List<string>();
        }

        internal InlineHelpItem(RibbonItem item) {

            this.RibbonProviderWebApplicationId = item.RibbonProviderWebApplicationId;
            this.RibbonProviderSiteId = item.RibbonProviderSiteId;
            this.RibbonProviderWebId = item.RibbonProviderWebId;
            this.RibbonProviderListId = item.RibbonProviderListId;
            this.RibbonProviderItemId = item.RibbonProviderItemId;
            this.RibbonProviderWebUrl = item.RibbonProviderWebUrl;

            // Id is always 0 for items built from a RibbonItem; the provider item's own id is kept
            // in RibbonProviderItemId instead.
            this.Id = 0;
            this.UniqueId = item.UniqueId;
            this.Locale = item.Locale;
            this.Title = item.Title;
            this.Description = item.Description;
            this.Group = item.Group;
            this.GroupSequence = item.GroupSequence;
            this.Icon = item.Icon;
            this.IconSize = item.Size;
            this.Media = item.Link;
            this.Viewer = item.Viewer;
            this.ShowInNewWindow = item.ShowInNewWindow;

            this.AutoShowOnView = item.AutoShowOnView;
            this.AutoShowOnViewAfter = item.AutoShowOnViewAfter;

            // The stored selector is a SharePoint multi-choice value, so it is parsed into its
            // separate choices, and each choice is corrected before it is kept.
            var selectorList = new Microsoft.SharePoint.SPFieldMultiChoiceValue(item.Selector);
            this.Selectors = new List<string>();
            for(int i = 0;i<selectorList.Count;i++) {
                this.Selectors.Add(FixInvalidSelector(selectorList[i]));
            }

            // Items built here are never editable, and when the provider web URL is empty EditUrl
            // also stays null.
            this.Editable = false;
            if(string.IsNullOrEmpty(item.RibbonProviderWebUrl) == false) {
                this.EditUrl = SPUrlUtility.CombineUrl(item.RibbonProviderWebUrl, GeneralUtilities.GetLayoutsFolder() + "ZentaRel.RenmeTo/ManageRenmeToHelpItem.aspx?mode=edit&id=" + item.RibbonProviderItemId);
            }

        }

        /// <summary>
        /// Maps a few known selectors to replacements and returns any other selector unchanged. The
        /// first three checks form one else-if chain, so a value changes at most once there.
        /// "...th:nth-child(3)" becomes "...th:nth-child(3) &gt; div:first-child". Only a value
        /// that already has that longer form becomes the descendant form ".ms-viewheadertr.ms-vhltr
        /// th:nth-child(3)".
        /// </summary>
        public static string FixInvalidSelector(string selector) {

            if(selector == ".ms-viewheadertr.ms-vhltr > th:nth-child(3)") {
                selector = ".ms-viewheadertr.ms-vhltr > th:nth-child(3) > div:first-child";
            } else if(selector == "#ctl00_site_share_button") {
                selector = "#ctl00_site_share_button .ms-promotedActionButton-text";
            } else if(selector == ".ms-viewheadertr.ms-vhltr > th:nth-child(3) > div:first-child") {
                selector = ".ms-viewheadertr.ms-vhltr th:nth-child(3)";
            }

            // This check runs on its own, after the chain, since no value the chain produces
            // equals this one; it narrows the add-new cell to one containing the text 'Upload'.
            if(selector == "td.ms-list-addnew") {
                selector = "td.ms-list-addnew:contains('Upload')";
            }

            return selector;
        }

        [DataMember]
        public bool Editable { get; set; }
        [DataMember]
        public string EditUrl { get; set; }

        [DataMember]
        public int AutoShowOnView { get; set; }
        [DataMember]
        public DateTime? AutoShowOnViewAfter { get; set; }

        [DataMember]
        public Guid RibbonProviderWebApplicationId { get; set; }
        [DataMember]
        public Guid RibbonProviderSiteId { get; set; }
        [DataMember]
        public Guid RibbonProviderWebId { get; set; }
        [DataMember]
        public Guid RibbonProviderListId { get; set; }
        [DataMember]
        public int RibbonProviderItemId { get; set; }
        [DataMember]
        public string RibbonProviderWebUrl { get; set; }



        [DataMember]
        public int Id { get; set; }
        [DataMember]
        public Guid UniqueId { get; set; }
        [DataMember]
        public int Locale { get; set; }
        [DataMember]
        public string Title { get; set; }
        [DataMember]
        public string Description { get; set; }
        [DataMember]
        public string Group { get; set; }
        [DataMember]
        public int GroupSequence { get; set; }
        [DataMember]
        public string Icon { get; set; }
        [DataMember]
        public string IconSize { get; set; }
        [DataMember]
        public string Media { get; set; }
        [DataMember]
        public string Viewer { get; set; }
        [DataMember]
        public bool ShowInNewWindow { get; set; }
        [DataMember]
        public List<string> Selectors { get; set; }

    }
}
