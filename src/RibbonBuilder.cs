/*
 * Builds the help menu for SharePoint pages from help items held in up to three provider lists
 * (the site's own, a web-application hub and a farm hub) or in JSON from a remote service.
 * GetItems derives scope tokens for the page, queries each list with a CAML filter, caches each
 * list's result, reapplies the URL pattern test and merges the lists farm first. The
 * default-locale groups then feed GetRibbonHtml, GetRibbonTab or GetInlineHelpItems, after
 * AddEditButtons may inject an edit group and GetPrioritizedGroups orders the groups.
 * HasPermissions and the license state decide which buttons appear and what clicking does; most
 * paths need SPContext.Current and HttpContext.Current.
 */
namespace ZentaRel.RenmeTo
{
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Utilities;
    using Microsoft.SharePoint.WebControls;
    using ZentaRel.RenmeTo.Data;
    using ZentaRel.RenmeTo.Utilities;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Security;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Web;
    using System.Web.Script.Serialization;
    using System.Web.UI;
    using System.Web.UI.HtmlControls;
    using System.Xml;

    /// <summary>
    /// All members are static and the class holds no fields. The only state shared between calls is
    /// the ASP.NET cache entries whose keys start with "RenmeTo::HelpItems::": one per provider
    /// list and filter key, plus one for the remote JSON.
    /// </summary>
    internal class RibbonBuilder
    {
        /// <summary>
        /// GetFilterValues compares these numeric list template ids with the int value of the
        /// context list's BaseTemplate, for templates it does not test through SPListTemplateType
        /// members. A match picks a fixed scope name instead of the enum text.
        /// </summary>
        private const int PublishingPagesLibraryTemplateId = 850;
        private const int CommunityCategoriesTemplateId = 500;
        private const int CommunityMembersTemplateId = 880;
        private const int CommunityReportsTemplateId = 925;

        /// <summary>
        /// Produces the HTML for a large button's label, which has room for two lines. The split
        /// point is the last pair of zero-width spaces if the title has one, otherwise the last
        /// ordinary space. Each half is HTML-encoded on its own and the halves are joined with a
        /// &lt;br /&gt; tag. For "Create New Page" the last space is at index 10, giving "Create
        /// New&lt;br /&gt;Page". A title with neither a marker nor a space comes back encoded on
        /// one line.
        /// </summary>
        private static string FixLargeText(string text)
        {
            string html;
            string lineBreak = "<br />";
            // The marker is checked first, so a title containing it splits there even when spaces
            // follow it.
            int index = text.LastIndexOf("\x200b\x200b");
            int spaceIndex = text.LastIndexOf(' ');
            if (index != -1)
            {
                html = HttpUtility.HtmlEncode(text.Substring(0, index)) + lineBreak;
                if (index < text.Length)
                {
                    // Skipping two characters drops both zero-width spaces, so neither half
                    // carries the marker into the label.
                    html = html + HttpUtility.HtmlEncode(text.Substring(index + 2));
                }
                return html;
            }
            if (spaceIndex != -1)
            {
                html = HttpUtility.HtmlEncode(text.Substring(0, spaceIndex)) + lineBreak;
                if (spaceIndex < text.Length)
                {
                    html = html + HttpUtility.HtmlEncode(text.Substring(spaceIndex + 1));
                }
                return html;
            }
            return HttpUtility.HtmlEncode(text);
        }

        /// <summary>
        /// Returns the help items eligible for inline help on the current page, numbered from 1 in
        /// display order. Items are loaded with the contextual scope filter off and
        /// isTargetInlineHelp on, so only items with a selector are read. Null comes back when
        /// there is no SharePoint context, no items, or none in the default locale; a null license
        /// throws. Each item must pass HasPermissions. When it has an inline-help regular
        /// expression, that pattern must also match the source address.
        /// </summary>
        public static List<InlineHelpItem> GetInlineHelpItems(License license, string source)
        {
            if (SPContext.Current == null)
            {
                return null;
            }
            if (license == null)
            {
                throw new SPException(GeneralUtilities.GetResourceString("License_GenericInvalid"));
            }
            Dictionary<int, SortedDictionary<string, List<RibbonItem>>> items = GetItems(license, null, true, true);
            if ((items == null) || (items.Count == 0))
            {
                return null;
            }
            int defaultLocale = GeneralUtilities.GetDefaultLocale();
            if (!items.ContainsKey(defaultLocale))
            {
                return null;
            }
            SortedDictionary<string, List<RibbonItem>> positions = items[defaultLocale];
            if (positions.Count == 0)
            {
                return null;
            }
            List<RibbonItem.GroupInfo> groups = GetPrioritizedGroups(positions);
            List<RibbonItem> allItems = new List<RibbonItem>();
            foreach (List<RibbonItem> groupItems in positions.Values)
            {
                allItems.AddRange(groupItems);
            }
            // positions is the fresh dictionary built by MergeRibbonItems, so clearing it leaves
            // the cached per-list dictionaries untouched. All items are then put under the empty
            // group name, since grouping plays no part in inline help.
            positions.Clear();
            positions.Add("", allItems);
            groups.Clear();
            RibbonItem.GroupInfo singleGroup = new RibbonItem.GroupInfo {
                Name = "",
                Sequence = 1
            };
            groups.Add(singleGroup);
            List<InlineHelpItem> inlineHelpItems = new List<InlineHelpItem>();
            int itemId = 0;
            bool isInEditMode = SettingsUtilities.IsInEditMode();
            // Sort keys are Size as a string ("Large" before "Medium" before "Small"
            // alphabetically), then Sequence with 0 turned into 9999 so unsequenced items follow
            // every numbered one, then Title. Three items of one size with sequences 0, 2 and 1
            // come out as 1, 2, then the 0 item.
            foreach (RibbonItem ribbonItem in from ri in positions[""]
                orderby ri.Size, (ri.Sequence == 0) ? 0x270f : ri.Sequence, ri.Title
                select ri)
            {
                // HasPermissions does not read its list argument, so passing null is enough;
                // rights are checked against the current web.
                if (HasPermissions(null, ribbonItem, defaultLocale))
                {
                    bool isMatch;
                    string pattern = ribbonItem.RegularExpressionInlineHelpFilterValue;
                    if (string.IsNullOrEmpty(pattern))
                    {
                        isMatch = true;
                    }
                    else
                    {
                        // With no explicit source, the referring page address stands in. The
                        // assignment persists, so once set from the referrer it is reused for
                        // every later item in the loop.
                        if ((string.IsNullOrEmpty(source) && (HttpContext.Current.Request != null)) && (HttpContext.Current.Request.UrlReferrer != null))
                        {
                            source = HttpContext.Current.Request.UrlReferrer.ToString();
                        }
                        isMatch = false;
                        // When no source can be found at all, any item carrying a pattern is left
                        // out.
                        if (!string.IsNullOrEmpty(source))
                        {
                            try
                            {
                                Regex regex = new Regex(pattern, RegexOptions.IgnoreCase);
                                isMatch = regex.IsMatch(source);
                            }
                            catch (Exception exception)
                            {
                                // A pattern that fails to compile is logged and the item counts as
                                // not matching, so one bad expression hides only its own item.
                                LoggingService.LogError(LoggingCategories.Analytics, "Unable to process the regular expression. Pattern: " + pattern + "; Source: " + source, exception);
                            }
                        }
                    }
                    if (isMatch)
                    {
                        // The counter moves only for matched items, so ids run 1, 2, 3 without
                        // gaps in display order.
                        itemId++;
                        InlineHelpItem inlineHelpItem = new InlineHelpItem(ribbonItem) {
                            Id = itemId
                        };
                        // An item counts as editable only in edit mode. It must also come from the
                        // local, web-application or farm provider list held in EditInfo, and the
                        // current user must be allowed to edit that particular list. The three
                        // tests compare the item's provider list id with each list's ID in turn.
                        bool canEdit = false;
                        if (isInEditMode)
                        {
                            EditInfo editInfo = SettingsUtilities.GetEditInfo();
                            if (((editInfo.LocalProviderList != null) && (ribbonItem.RibbonProviderListId == editInfo.LocalProviderList.ID)) && editInfo.CanEditLocalProviderList())
                            {
                                canEdit = true;
                            }
                            else if (((editInfo.WebAppProviderList != null) && (ribbonItem.RibbonProviderListId == editInfo.WebAppProviderList.ID)) && editInfo.CanEditWebAppProviderList())
                            {
                                canEdit = true;
                            }
                            else if (((editInfo.FarmProviderList != null) && (ribbonItem.RibbonProviderListId == editInfo.FarmProviderList.ID)) && editInfo.CanEditFarmProviderList())
                            {
                                canEdit = true;
                            }
                        }
                        // Editable also needs a non-empty EditUrl on the InlineHelpItem, so an
                        // item with edit rights but no edit address stays read-only.
                        if (canEdit && !string.IsNullOrEmpty(inlineHelpItem.EditUrl))
                        {
                            inlineHelpItem.Editable = true;
                        }
                        inlineHelpItems.Add(inlineHelpItem);
                    }
                }
            }
            return inlineHelpItems;
        }

        /// <summary>
        /// Renders the help menu as nested ul/li/span elements carrying the ribbon's ms-cui CSS
        /// classes: one li per group and one anchor per button. loadedRibbonItems receives every
        /// item that passed the permission check, in render order, including injected edit buttons;
        /// on every early return it is an empty list, not null. Returns null when there is no
        /// SharePoint context, when no items exist for the default locale, or when groupsFilter
        /// removes every group. A null license throws.
        /// </summary>
        public static HtmlGenericControl GetRibbonHtml(License license, List<string> customFilterValues, List<string> groupsFilter, bool ignorePermissionCheck, bool ignoreContextualFilter, bool noGrouping, out List<RibbonItem> loadedRibbonItems)
        {
            loadedRibbonItems = new List<RibbonItem>();
            if (SPContext.Current == null)
            {
                return null;
            }
            if (license == null)
            {
                throw new SPException(GeneralUtilities.GetResourceString("License_GenericInvalid"));
            }
            // isTargetInlineHelp is false here, so each list query selects items by scope rather
            // than by selector.
            Dictionary<int, SortedDictionary<string, List<RibbonItem>>> dictionary = GetItems(license, customFilterValues, ignoreContextualFilter, false);
            if ((dictionary == null) || (dictionary.Count == 0))
            {
                return null;
            }
            int defaultLocale = GeneralUtilities.GetDefaultLocale();
            if (!dictionary.ContainsKey(defaultLocale))
            {
                return null;
            }
            SortedDictionary<string, List<RibbonItem>> itemsByGroup = dictionary[defaultLocale];
            // Only groups named in groupsFilter are kept, compared without regard to case. The
            // keys are copied with ToList first, because removing from a SortedDictionary while
            // enumerating its live key collection throws.
            if ((groupsFilter != null) && (groupsFilter.Count > 0))
            {
                foreach (string groupKey in itemsByGroup.Keys.ToList<string>())
                {
                    if (!groupsFilter.Contains<string>(groupKey, StringComparer.InvariantCultureIgnoreCase))
                    {
                        string groupName = (from k in itemsByGroup.Keys
                            where k.ToLowerInvariant() == groupKey.ToLowerInvariant()
                            select k).FirstOrDefault<string>();
                        itemsByGroup.Remove(groupName);
                    }
                }
            }
            if (itemsByGroup.Count == 0)
            {
                return null;
            }
            EditInfo editInfo = SettingsUtilities.GetEditInfo();
            bool isInEditMode = SettingsUtilities.IsInEditMode();
            // The edit group is offered to anyone who may edit at least one of the three provider
            // lists, whether or not edit mode is on.
            bool addEditGroup = ((editInfo.CanEditLocalProviderList() || editInfo.CanEditWebAppProviderList()) || editInfo.CanEditFarmProviderList());
            // Edit buttons must be added before GetPrioritizedGroups runs. Their GroupSequence of
            // -1 is what places the edit group ahead of groups with positive or missing sequences.
            AddEditButtons(defaultLocale, itemsByGroup, editInfo, isInEditMode, addEditGroup);
            List<RibbonItem.GroupInfo> groups = GetPrioritizedGroups(itemsByGroup);
            HtmlGenericControl tabBody = new HtmlGenericControl("ul");
            tabBody.Attributes.Add("class", "ms-cui-tabBody ms-cui-tabBody-or");
            tabBody.Attributes.Add("style", "height:auto");
            SPList contextList = null;
            if (SPContext.Current.List != null)
            {
                using (SPSite site = new SPSite(SPContext.Current.Site.ID))
                {
                    using (SPWeb web = site.OpenWeb(SPContext.Current.Web.ID))
                    {
                        contextList = web.Lists[SPContext.Current.List.ID];
                    }
                }
            }
            int groupNumber = 0;
            // With noGrouping, every group's items are pooled under the empty name and a single
            // unnamed group, so the loop below emits one li and no group title.
            if (noGrouping)
            {
                List<RibbonItem> allItems = new List<RibbonItem>();
                foreach (List<RibbonItem> groupItems in itemsByGroup.Values)
                {
                    allItems.AddRange(groupItems);
                }
                itemsByGroup.Clear();
                itemsByGroup.Add("", allItems);
                groups.Clear();
                RibbonItem.GroupInfo singleGroup = new RibbonItem.GroupInfo {
                    Name = "",
                    Sequence = 1
                };
                groups.Add(singleGroup);
            }
            foreach (RibbonItem.GroupInfo groupInfo in groups)
            {
                groupNumber++;
                // Group and button ids are 1-based and follow render order. The third button of
                // the second group gets
                // "Ribbon_RenmeTo_HelpWebPart_Groups_HelpGroup2_Controls_RenmeToButton3".
                string groupId = "Ribbon_RenmeTo_HelpWebPart_Groups_HelpGroup" + groupNumber;
                HtmlGenericControl groupControl = new HtmlGenericControl("li");
                tabBody.Controls.Add(groupControl);
                groupControl.Attributes.Add("id", groupId);
                groupControl.Attributes.Add("class", "ms-cui-group");
                groupControl.Attributes.Add("style", "height:auto; text-align: left;padding:10px;");
                HtmlGenericControl groupContainer = new HtmlGenericControl("span");
                groupControl.Controls.Add(groupContainer);
                groupContainer.Attributes.Add("class", "ms-cui-groupContainer");
                HtmlGenericControl groupBody = new HtmlGenericControl("span");
                groupContainer.Controls.Add(groupBody);
                groupBody.Attributes.Add("class", "ms-cui-groupBody");
                groupBody.Attributes.Add("style", "height:auto; text-align:left");
                if (!noGrouping)
                {
                    HtmlGenericControl groupTitle = new HtmlGenericControl("span");
                    groupContainer.Controls.Add(groupTitle);
                    groupTitle.Attributes.Add("title", groupInfo.Name);
                    groupTitle.Attributes.Add("class", "ms-cui-groupTitle");
                    groupTitle.Attributes.Add("style", "border-top:solid 1px gray;");
                    groupTitle.InnerText = groupInfo.Name;
                }
                HtmlGenericControl layout = new HtmlGenericControl("span");
                groupBody.Controls.Add(layout);
                layout.Attributes.Add("class", "ms-cui-layout");
                List<HtmlGenericControl> largeButtons = new List<HtmlGenericControl>();
                List<HtmlGenericControl> mediumButtons = new List<HtmlGenericControl>();
                List<HtmlGenericControl> smallButtons = new List<HtmlGenericControl>();
                int buttonNumber = 0;
                List<RibbonItem> ribbonItems = null;
                if (noGrouping)
                {
                    ribbonItems = itemsByGroup[""];
                }
                else
                {
                    ribbonItems = itemsByGroup[groupInfo.Name];
                }
                // Uses the same ordering as GetInlineHelpItems: size text, then Sequence with 0
                // counted as 9999, then Title. The query is deferred, so it is enumerated twice
                // below: once for isEditGroup and once for the buttons.
                IOrderedEnumerable<RibbonItem> enumerable = from ri in ribbonItems
                    orderby ri.Size, (ri.Sequence == 0) ? 0x270f : ri.Sequence, ri.Title
                    select ri;
                // Marks the injected edit group by its "[EDIT MODE]" item. Its buttons skip
                // HasPermissions, since the right to edit a provider list was already required to
                // add them.
                bool isEditGroup = (addEditGroup && (from r in enumerable
                    where r.Viewer == "[EDIT MODE]"
                    select r).Any<RibbonItem>());
                foreach (RibbonItem ribbonItem in enumerable)
                {
                    // An item is dropped only when neither the edit-group bypass nor
                    // ignorePermissionCheck applies and HasPermissions returns false. Dropped
                    // items do not advance buttonNumber.
                    if (!(isEditGroup || ignorePermissionCheck) && !HasPermissions(contextList, ribbonItem, defaultLocale))
                    {
                        continue;
                    }
                    loadedRibbonItems.Add(ribbonItem);
                    bool canEdit = false;
                    if (isInEditMode)
                    {
                        if (((editInfo.LocalProviderList != null) && (ribbonItem.RibbonProviderListId == editInfo.LocalProviderList.ID)) && editInfo.CanEditLocalProviderList())
                        {
                            canEdit = true;
                        }
                        else if (((editInfo.WebAppProviderList != null) && (ribbonItem.RibbonProviderListId == editInfo.WebAppProviderList.ID)) && editInfo.CanEditWebAppProviderList())
                        {
                            canEdit = true;
                        }
                        else if (((editInfo.FarmProviderList != null) && (ribbonItem.RibbonProviderListId == editInfo.FarmProviderList.ID)) && editInfo.CanEditFarmProviderList())
                        {
                            canEdit = true;
                        }
                    }
                    // buttonNumber counts rendered buttons across all three sizes, so ids keep
                    // climbing as the size changes within a group.
                    buttonNumber++;
                    HtmlGenericControl buttonControl = new HtmlGenericControl("a");
                    HtmlGenericControl iconContainer = new HtmlGenericControl("span");
                    HtmlGenericControl label = new HtmlGenericControl("span");
                    HtmlGenericControl imageContainer = new HtmlGenericControl("span");
                    HtmlGenericControl image = new HtmlGenericControl("img");
                    buttonControl.Controls.Add(iconContainer);
                    iconContainer.Controls.Add(imageContainer);
                    imageContainer.Controls.Add(image);
                    string buttonId = groupId + "_Controls_RenmeToButton" + buttonNumber;
                    buttonControl.Attributes.Add("id", buttonId);
                    label.InnerText = ribbonItem.Title;
                    image.Attributes.Add("src", ribbonItem.Icon);
                    image.Attributes.Add("border", "0");
                    // Size picks the layout. "Large" gets the 32x32 icon and a two-line label,
                    // "Medium" a 16x16 icon with a label, and any other value, including "Small",
                    // an icon with no label. The match is case-sensitive, so "large" renders as a
                    // small button.
                    if (ribbonItem.Size == "Large")
                    {
                        buttonControl.Attributes.Add("class", "ms-cui-ctl-large");
                        iconContainer.Attributes.Add("class", "ms-cui-ctl-largeIconContainer");
                        label.Attributes.Add("class", "ms-cui-ctl-largelabel");
                        // InnerHtml replaces the InnerText set above. FixLargeText has already
                        // encoded both halves, so only the inserted <br /> is live markup.
                        label.InnerHtml = FixLargeText(ribbonItem.Title);
                        imageContainer.Attributes.Add("class", "ms-cui-img-32by32 ms-cui-img-cont-float");
                        buttonControl.Controls.Add(label);
                        largeButtons.Add(buttonControl);
                    }
                    else if (ribbonItem.Size == "Medium")
                    {
                        buttonControl.Attributes.Add("class", "ms-cui-ctl-medium");
                        iconContainer.Attributes.Add("class", "ms-cui-ctl-iconContainer");
                        label.Attributes.Add("class", "ms-cui-ctl-mediumlabel");
                        imageContainer.Attributes.Add("class", "ms-cui-img-16by16 ms-cui-img-cont-float");
                        buttonControl.Controls.Add(label);
                        mediumButtons.Add(buttonControl);
                    }
                    else
                    {
                        buttonControl.Attributes.Add("class", "ms-cui-ctl");
                        iconContainer.Attributes.Add("class", "ms-cui-ctl-iconContainer");
                        imageContainer.Attributes.Add("class", "ms-cui-img-16by16 ms-cui-img-cont-float");
                        smallButtons.Add(buttonControl);
                    }
                    // With an expired license every button still renders, but a click only shows
                    // the localized trial or license message. Single quotes are backslash-escaped
                    // so the text cannot close the JavaScript string literal. No analytics call is
                    // attached on this path.
                    if (!LicenseManagement.IsNotExpired(license))
                    {
                        if (license.IsTrial)
                        {
                            buttonControl.Attributes.Add("onclick", string.Format("alert('{0}'); return false;", GeneralUtilities.GetResourceString("TrialPeriodExpiredMessage").Replace("'", @"\'")));
                        }
                        else
                        {
                            buttonControl.Attributes.Add("onclick", string.Format("alert('{0}'); return false;", GeneralUtilities.GetResourceString("LicenseExpiredMessage").Replace("'", @"\'")));
                        }
                    }
                    else
                    {
                        // SetHyperlinkButtonAttributes sets href, title and the default onclick
                        // for the item's viewer. The branches below assign onclick through the
                        // indexer, replacing that default, which is why this call has to come
                        // first.
                        SetHyperlinkButtonAttributes(license, ribbonItem, buttonControl);
                        if (ribbonItem.Viewer == "[EDIT MODE]")
                        {
                            buttonControl.Attributes["onclick"] = "RenmeTo.Ribbon.PageComponent.instance.toggleHelpTabEditMode(); return false;";
                        }
                        else if ((ribbonItem.Viewer == "[ADD LOCAL]") && (editInfo.LocalProviderList != null))
                        {
                            string addUrl = SPUrlUtility.CombineUrl(editInfo.LocalProviderList.ParentWeb.Url, GeneralUtilities.GetLayoutsFolder() + "ZentaRel.RenmeTo/ManageRenmeToHelpItem.aspx?mode=add");
                            buttonControl.Attributes["onclick"] = string.Format("RenmeTo.Ribbon.PageComponent.instance.addHelpTabItem('{0}'); return false;", addUrl);
                        }
                        else if ((ribbonItem.Viewer == "[ADD WEBAPP]") && (editInfo.WebAppProviderList != null))
                        {
                            string addUrl = SPUrlUtility.CombineUrl(editInfo.WebAppProviderList.ParentWeb.Url, GeneralUtilities.GetLayoutsFolder() + "ZentaRel.RenmeTo/ManageRenmeToHelpItem.aspx?mode=add");
                            buttonControl.Attributes["onclick"] = string.Format("RenmeTo.Ribbon.PageComponent.instance.addHelpTabItem('{0}'); return false;", addUrl);
                        }
                        else if ((ribbonItem.Viewer == "[ADD FARM]") && (editInfo.FarmProviderList != null))
                        {
                            string addUrl = SPUrlUtility.CombineUrl(editInfo.FarmProviderList.ParentWeb.Url, GeneralUtilities.GetLayoutsFolder() + "ZentaRel.RenmeTo/ManageRenmeToHelpItem.aspx?mode=add");
                            buttonControl.Attributes["onclick"] = string.Format("RenmeTo.Ribbon.PageComponent.instance.addHelpTabItem('{0}'); return false;", addUrl);
                        }
                        else if (isInEditMode && canEdit)
                        {
                            if (!string.IsNullOrEmpty(ribbonItem.RibbonProviderWebUrl))
                            {
                                string editUrl = SPUrlUtility.CombineUrl(ribbonItem.RibbonProviderWebUrl, GeneralUtilities.GetLayoutsFolder() + "ZentaRel.RenmeTo/ManageRenmeToHelpItem.aspx?mode=edit&id=" + ribbonItem.RibbonProviderItemId);
                                buttonControl.Attributes["onclick"] = string.Format("RenmeTo.Ribbon.PageComponent.instance.editHelpTabItem('{0}'); return false;", editUrl);
                            }
                        }
                    }
                }
                // Large buttons share one section with one row. Medium and small buttons each fill
                // three-row sections, one button per row, and the last section is padded with
                // empty rows up to three. Four medium buttons therefore give one section holding
                // buttons 1 to 3 and a second holding button 4 plus two empty rows.
                if (largeButtons.Count > 0)
                {
                    HtmlGenericControl largeSection = new HtmlGenericControl("span");
                    layout.Controls.Add(largeSection);
                    largeSection.Attributes.Add("class", "ms-cui-section");
                    HtmlGenericControl largeRow = new HtmlGenericControl("span");
                    largeSection.Controls.Add(largeRow);
                    largeRow.Attributes.Add("class", "ms-cui-row-onerow");
                    foreach (HtmlGenericControl largeButton in largeButtons)
                    {
                        largeRow.Controls.Add(largeButton);
                    }
                }
                if (mediumButtons.Count > 0)
                {
                    HtmlGenericControl mediumSection = null;
                    foreach (HtmlGenericControl mediumButton in mediumButtons)
                    {
                        // A new section starts when none exists yet or when the current one
                        // already holds three rows.
                        if ((mediumSection == null) || (mediumSection.Controls.Count >= 3))
                        {
                            mediumSection = new HtmlGenericControl("span");
                            layout.Controls.Add(mediumSection);
                            mediumSection.Attributes.Add("class", "ms-cui-section");
                        }
                        HtmlGenericControl mediumRow = new HtmlGenericControl("span");
                        mediumSection.Controls.Add(mediumRow);
                        mediumRow.Attributes.Add("class", "ms-cui-row");
                        mediumRow.Controls.Add(mediumButton);
                    }
                    if (mediumSection != null)
                    {
                        // Padding keeps every medium section at exactly three rows so the grid
                        // lines up; an empty row has the class but no content.
                        while (mediumSection.Controls.Count < 3)
                        {
                            HtmlGenericControl emptyRow = new HtmlGenericControl("span");
                            mediumSection.Controls.Add(emptyRow);
                            emptyRow.Attributes.Add("class", "ms-cui-row");
                        }
                    }
                }
                if (smallButtons.Count > 0)
                {
                    HtmlGenericControl smallSection = null;
                    foreach (HtmlGenericControl smallButton in smallButtons)
                    {
                        if ((smallSection == null) || (smallSection.Controls.Count >= 3))
                        {
                            smallSection = new HtmlGenericControl("span");
                            layout.Controls.Add(smallSection);
                            smallSection.Attributes.Add("class", "ms-cui-section");
                        }
                        HtmlGenericControl smallRow = new HtmlGenericControl("span");
                        smallSection.Controls.Add(smallRow);
                        smallRow.Attributes.Add("class", "ms-cui-row");
                        smallRow.Controls.Add(smallButton);
                    }
                    if (smallSection != null)
                    {
                        // Small sections are padded to three rows in the same way as medium ones.
                        while (smallSection.Controls.Count < 3)
                        {
                            HtmlGenericControl emptyRow = new HtmlGenericControl("span");
                            smallSection.Controls.Add(emptyRow);
                            emptyRow.Attributes.Add("class", "ms-cui-row");
                        }
                    }
                }
            }
            return tabBody;
        }

        /// <summary>
        /// Adds the synthetic edit group under the localized group label, only when the user may
        /// edit some provider list. The large "[EDIT MODE]" toggle is always present, and its title
        /// and description switch between the enable and disable texts by the current mode. In edit
        /// mode, one medium add button is added for each list the user may edit. itemsByGroup.Add
        /// throws an ArgumentException if a help group already uses the same label.
        /// </summary>
        private static void AddEditButtons(int locale, SortedDictionary<string, List<RibbonItem>> itemsByGroup, EditInfo editInfo, bool isInEditMode, bool addEditGroup)
        {
            if (!addEditGroup)
            {
                return;
            }
            string groupLabel = GeneralUtilities.GetResourceString("Edit_RibbonTab_GroupLabel", (uint)locale);
            string largeIcon = "/" + GeneralUtilities.GetLayoutsFolder() + "images/ZentaRel.RenmeTo/RibbonIcons/RenmeTo_32x32.png";
            string smallIcon = "/" + GeneralUtilities.GetLayoutsFolder() + "images/ZentaRel.RenmeTo/RibbonIcons/RenmeTo_16x16.png";
            List<RibbonItem> editItems = new List<RibbonItem>();
            // Button sequences are stored as text. The toggle uses "0" and, as the only large
            // item, sorts first by size anyway. The add buttons use local "1", web application "2"
            // and farm "3", giving that order among the medium buttons.
            editItems.Add(CreateEditButton(groupLabel, locale,
                isInEditMode ? "Edit_RibbonTab_DisableEditButtonTitle" : "Edit_RibbonTab_EnableEditButtonTitle",
                isInEditMode ? "Edit_RibbonTab_DisableEditButtonDescription" : "Edit_RibbonTab_EnableEditButtonDescription",
                "[EDIT MODE]", "Large", largeIcon, "0"));
            if (isInEditMode && editInfo.CanEditFarmProviderList())
            {
                editItems.Add(CreateEditButton(groupLabel, locale, "Edit_RibbonTab_AddFarmButtonTitle", "Edit_RibbonTab_AddFarmButtonDescription", "[ADD FARM]", "Medium", smallIcon, "3"));
            }
            if (isInEditMode && editInfo.CanEditWebAppProviderList())
            {
                editItems.Add(CreateEditButton(groupLabel, locale, "Edit_RibbonTab_AddWebAppButtonTitle", "Edit_RibbonTab_AddWebAppButtonDescription", "[ADD WEBAPP]", "Medium", smallIcon, "2"));
            }
            if (isInEditMode && editInfo.CanEditLocalProviderList())
            {
                editItems.Add(CreateEditButton(groupLabel, locale, "Edit_RibbonTab_AddLocalButtonTitle", "Edit_RibbonTab_AddLocalButtonDescription", "[ADD LOCAL]", "Medium", smallIcon, "1"));
            }
            itemsByGroup.Add(groupLabel, editItems);
        }

        /// <summary>
        /// Builds one synthetic item with GroupSequence -1, which GetPrioritizedGroups turns into
        /// the group's sequence so the edit group sorts first. The sequence goes into Metadata
        /// through RibbonItem.SetMetadataValue rather than a property. FilterValue is set to an
        /// empty string so the Contains call in SetHyperlinkButtonAttributes has a value to test.
        /// Provider ids are left at their defaults.
        /// </summary>
        private static RibbonItem CreateEditButton(string groupLabel, int locale, string titleKey, string descriptionKey, string viewer, string size, string icon, string sequence)
        {
            return new RibbonItem {
                Group = groupLabel,
                Description = GeneralUtilities.GetResourceString(descriptionKey, (uint)locale),
                Locale = locale,
                GroupSequence = -1,
                Title = GeneralUtilities.GetResourceString(titleKey, (uint)locale),
                Viewer = viewer,
                Size = size,
                Icon = icon,
                Metadata = RibbonItem.SetMetadataValue(string.Empty, "Sequence", sequence),
                FilterValue = string.Empty
            };
        }

        /// <summary>
        /// Sets the click behaviour of an HTML help button. The anchor's href is the no-op
        /// "javascript:;", so all navigation goes through onclick, chosen by Viewer without regard
        /// to case. "image" calls RenmeToOpenImage on the media page; "document" and "webpage" call
        /// RenmeToOpenPageOrDocument with the item's own link; everything else calls
        /// RenmeToCallMediaPage. Each script appends the analytics call when the license supports
        /// analytics and ends with return false.
        /// </summary>
        internal static void SetHyperlinkButtonAttributes(License license, RibbonItem ribbonItem, HtmlGenericControl buttonControl)
        {
            buttonControl.Attributes.Add("href", "javascript:;");
            buttonControl.Attributes.Add("title", ribbonItem.Description);
            string filterValue = ribbonItem.FilterValue;
            // The FilterValue sent to analytics loses its RegularExpression token. The token comes
            // back only when this item's help-tab pattern matches the current address:
            // "WebPage;RegularExpression" first becomes "WebPage" and, on a match,
            // "WebPage;RegularExpression;".
            if (filterValue.Contains("RegularExpression"))
            {
                filterValue = filterValue.Replace("RegularExpression;", "").Replace(";RegularExpression", "").TrimEnd(new char[] { ';' });
                string pattern = ribbonItem.RegularExpressionHelpTabFilterValue;
                if (!string.IsNullOrEmpty(pattern))
                {
                    // The current address is rebuilt from scheme, host and port plus RawUrl, which
                    // holds path and query string, so patterns are tested against a full URL.
                    string currentUrl = SPUrlUtility.CombineUrl(HttpContext.Current.Request.Url.GetLeftPart(UriPartial.Authority), HttpContext.Current.Request.RawUrl);
                    try
                    {
                        Regex regex = new Regex(pattern, RegexOptions.IgnoreCase);
                        if (regex.IsMatch(currentUrl))
                        {
                            filterValue = filterValue + ";RegularExpression;";
                        }
                    }
                    catch (Exception exception)
                    {
                        LoggingService.LogError(LoggingCategories.RibbonBuilder, "Unable to process the regular expression. Pattern: " + pattern + "; Source: " + currentUrl, exception);
                    }
                }
            }
            // Takes eleven quoted arguments: the encoded page URL, the four provider ids, the
            // provider item id, the item's unique id, the locale, the adjusted filter value, an
            // empty slot and a source label. "Web Part (ribbon view)" tells these clicks apart
            // from the "Ribbon" clicks logged by GetRibbonTab.
            string logActivity = string.Format("RenmeToLogActivity(\"{0}\", \"{1}\", \"{2}\", \"{3}\", \"{4}\", \"{5}\", \"{6}\", \"{7}\", \"{8}\", \"{9}\", \"{10}\");", new object[] {
                SPHttpUtility.HtmlEncode(SPContext.Current.Site.MakeFullUrl(HttpContext.Current.Request.RawUrl)),
                ribbonItem.RibbonProviderWebApplicationId.ToString(),
                ribbonItem.RibbonProviderSiteId.ToString(),
                ribbonItem.RibbonProviderWebId.ToString(),
                ribbonItem.RibbonProviderListId.ToString(),
                ribbonItem.RibbonProviderItemId,
                ribbonItem.UniqueId.ToString(),
                ribbonItem.Locale,
                filterValue,
                "",
                "Web Part (ribbon view)" });
            // Without analytics support the call is emptied, and the {9} slot in the scripts below
            // is then blank.
            if (!LicenseManagement.IsAnalyticsSuported(license))
            {
                logActivity = string.Empty;
            }
            if (ribbonItem.Viewer.ToLower() == "image")
            {
                // The IsDlg slot {8} carries either "1" or "0&PopOut=true". A new-window item for
                // locale 1033 therefore gets "...&Locale=1033&IsDlg=0&PopOut=true". {6} becomes
                // the JavaScript literal true or false, and the title {7} is placed before it in
                // the call. Ids are URL-encoded for the query string.
                buttonControl.Attributes.Add("onclick", string.Format("RenmeToOpenImage(\"{0}?ItemId={1}&ListId={2}&WebId={3}&SiteId={4}&Locale={5}&IsDlg={8}\", \"{7}\", {6}); {9} return false;", new object[] { SPUrlUtility.CombineUrl(SPContext.Current.Site.ServerRelativeUrl, GeneralUtilities.GetLayoutsFolder() + "ZentaRel.RenmeTo/MediaPage.aspx"), HttpUtility.UrlEncode(ribbonItem.RibbonProviderItemId.ToString()), HttpUtility.UrlEncode(ribbonItem.RibbonProviderListId.ToString()), HttpUtility.UrlEncode(ribbonItem.RibbonProviderWebId.ToString()), HttpUtility.UrlEncode(ribbonItem.RibbonProviderSiteId.ToString()), ribbonItem.Locale, ribbonItem.ShowInNewWindow.ToString().ToLower(), HttpUtility.JavaScriptStringEncode(ribbonItem.Title), ribbonItem.ShowInNewWindow ? "0&PopOut=true" : "1", logActivity }));
                return;
            }
            if ((ribbonItem.Viewer.ToLower() == "document") || (ribbonItem.Viewer.ToLower() == "webpage"))
            {
                // Document and web-page items open their Link directly. The title is HTML-encoded
                // and then escaped for the JavaScript string.
                buttonControl.Attributes.Add("onclick", string.Format("RenmeToOpenPageOrDocument(\"{0}\", \"{1}\", {2}); {3} return false", new object[] { HttpUtility.JavaScriptStringEncode(ribbonItem.Link), HttpUtility.JavaScriptStringEncode(HttpUtility.HtmlEncode(ribbonItem.Title)), ribbonItem.ShowInNewWindow.ToString().ToLower(), logActivity }));
                return;
            }
            // The fallback uses EncodeTitle, which leaves apostrophes as JavaScript escapes rather
            // than HTML entities.
            buttonControl.Attributes.Add("onclick", string.Format("RenmeToCallMediaPage(\"{0}?ItemId={1}&ListId={2}&WebId={3}&SiteId={4}&Locale={5}&IsDlg={8}\", \"{7}\", {6}); {9} return false;", new object[] { SPUrlUtility.CombineUrl(SPContext.Current.Site.ServerRelativeUrl, GeneralUtilities.GetLayoutsFolder() + "ZentaRel.RenmeTo/MediaPage.aspx"), HttpUtility.UrlEncode(ribbonItem.RibbonProviderItemId.ToString()), HttpUtility.UrlEncode(ribbonItem.RibbonProviderListId.ToString()), HttpUtility.UrlEncode(ribbonItem.RibbonProviderWebId.ToString()), HttpUtility.UrlEncode(ribbonItem.RibbonProviderSiteId.ToString()), ribbonItem.Locale, ribbonItem.ShowInNewWindow.ToString().ToLower(), EncodeTitle(ribbonItem.Title), ribbonItem.ShowInNewWindow ? "0&PopOut=true" : "1", logActivity }));
        }

        /// <summary>
        /// Orders the group names of one locale for display. A group's Sequence is the smallest
        /// non-zero GroupSequence among its items, or 0 when all are 0. Groups then sort with 0
        /// counted as 9999, and by name on ties. Say group A has item sequences {0, 5, 3}, B has
        /// {0}, and the edit group has {-1}. They get 3, 0 and -1, so the order is edit group, A,
        /// B.
        /// </summary>
        public static List<RibbonItem.GroupInfo> GetPrioritizedGroups(SortedDictionary<string, List<RibbonItem>> ribbonItems)
        {
            List<RibbonItem.GroupInfo> groups = new List<RibbonItem.GroupInfo>();
            foreach (string groupName in ribbonItems.Keys)
            {
                RibbonItem.GroupInfo group = groups.FirstOrDefault<RibbonItem.GroupInfo>(g => g.Name == groupName);
                if (group == null)
                {
                    group = new RibbonItem.GroupInfo {
                        Name = groupName,
                        Sequence = 0
                    };
                    groups.Add(group);
                }
                // Items are sorted ascending before the first non-zero value is taken, so negative
                // sequences win over positive ones.
                RibbonItem sequencedItem = ribbonItems[groupName].OrderBy<RibbonItem, int>(r => r.GroupSequence).FirstOrDefault<RibbonItem>(r => r.GroupSequence != 0);
                if (sequencedItem != null)
                {
                    group.Sequence = sequencedItem.GroupSequence;
                }
            }
            return (from g in groups
                orderby (g.Sequence == 0) ? 0x270f : g.Sequence, g.Name
                select g).ToList<RibbonItem.GroupInfo>();
        }

        /// <summary>
        /// Builds the tab with no custom filter values and no group filter, with permission checks
        /// on and the contextual filter on.
        /// </summary>
        public static List<RibbonItem> GetRibbonTab(License license, out XmlDocument tabXml, out XmlDocument groupTemplateXml, out List<IRibbonCommand> ribbonCommands, string context)
        {
            return GetRibbonTab(license, out tabXml, out groupTemplateXml, out ribbonCommands, null, null, false, false, context);
        }

        /// <summary>
        /// Builds a server ribbon tab. tabXml receives a Tab element with Scaling and Groups
        /// children, groupTemplateXml a matching GroupTemplate, and ribbonCommands one
        /// SPRibbonCommand per button, tied to it by Command id. The returned list holds only items
        /// that got a real command, so with an expired license it stays empty while buttons still
        /// appear. Unlike GetRibbonHtml, a null license throws even without a SharePoint context.
        /// On every early return both XML outputs are null and the command list is empty.
        /// </summary>
        public static List<RibbonItem> GetRibbonTab(License license, out XmlDocument tabXml, out XmlDocument groupTemplateXml, out List<IRibbonCommand> ribbonCommands, List<string> customFilterValues, List<string> groupsFilter, bool ignorePermissionCheck, bool ignoreContextualFilter, string context)
        {
            if (license == null)
            {
                throw new SPException(GeneralUtilities.GetResourceString("License_GenericInvalid"));
            }
            List<RibbonItem> list = new List<RibbonItem>();
            tabXml = null;
            groupTemplateXml = null;
            ribbonCommands = new List<IRibbonCommand>();
            if (SPContext.Current == null)
            {
                return list;
            }
            Dictionary<int, SortedDictionary<string, List<RibbonItem>>> dictionary = GetItems(license, customFilterValues, ignoreContextualFilter, false);
            if ((dictionary == null) || (dictionary.Count == 0))
            {
                return list;
            }
            int defaultLocale = GeneralUtilities.GetDefaultLocale();
            if (!dictionary.ContainsKey(defaultLocale))
            {
                return list;
            }
            SortedDictionary<string, List<RibbonItem>> itemsByGroup = dictionary[defaultLocale];
            if ((groupsFilter != null) && (groupsFilter.Count > 0))
            {
                foreach (string groupKey in itemsByGroup.Keys.ToList<string>())
                {
                    if (!groupsFilter.Contains<string>(groupKey, StringComparer.InvariantCultureIgnoreCase))
                    {
                        string groupName = (from k in itemsByGroup.Keys
                            where k.ToLowerInvariant() == groupKey.ToLowerInvariant()
                            select k).FirstOrDefault<string>();
                        itemsByGroup.Remove(groupName);
                    }
                }
            }
            if (itemsByGroup.Count == 0)
            {
                return list;
            }
            EditInfo editInfo = SettingsUtilities.GetEditInfo();
            bool isInEditMode = SettingsUtilities.IsInEditMode();
            bool addEditGroup = ((editInfo.CanEditLocalProviderList() || editInfo.CanEditWebAppProviderList()) || editInfo.CanEditFarmProviderList());
            AddEditButtons(defaultLocale, itemsByGroup, editInfo, isInEditMode, addEditGroup);
            List<RibbonItem.GroupInfo> groups = GetPrioritizedGroups(itemsByGroup);
            tabXml = new XmlDocument();
            // The context suffix lets one page host several of these tabs with different ids.
            // Every group, button and command id below is derived from tabId.
            string tabId = "Ribbon.RenmeTo.HelpTab" + context;
            string innerText = null;
            string tabDescription = null;
            SettingsUtilities.GetTabLabelDesc(license, (uint)defaultLocale, out innerText, out tabDescription);
            tabXml.LoadXml("<Tab Id=\"" + tabId + "\" Sequence=\"5005\"></Tab>");
            tabXml.DocumentElement.SetAttribute("Title", innerText);
            // The tab description shows the license information from LicenseManagement in
            // parentheses after the configured text.
            tabXml.DocumentElement.SetAttribute("Description", string.Format("{0} (Version: {1})", tabDescription, LicenseManagement.GetLicenseInfo(license, false)));
            groupTemplateXml = new XmlDocument();
            // Defines one layout named "LargeMediumSmall", with a one-row Large section and
            // three-row Medium and Small sections, plus a "Popup" layout that reuses it. A
            // button's TemplateAlias is set to its Size below, so only the sizes "Large", "Medium"
            // and "Small" land in a section of this template.
            groupTemplateXml.LoadXml("\r\n      <GroupTemplate Id=\"" + tabId + ".Groups.HelpGroupTemplate\">\r\n        <Layout Title=\"LargeMediumSmall\">\r\n          <OverflowSection Type=\"OneRow\" TemplateAlias=\"Large\" DisplayMode=\"Large\"/>\r\n          <OverflowSection Type=\"ThreeRow\" TemplateAlias=\"Medium\" DisplayMode=\"Medium\"/>\r\n          <OverflowSection Type=\"ThreeRow\" TemplateAlias=\"Small\" DisplayMode=\"Small\"/>\r\n        </Layout>\r\n        <Layout Title=\"Popup\" LayoutTitle=\"LargeMediumSmall\" />\r\n      </GroupTemplate>\r\n");
            XmlElement scaling = tabXml.CreateElement("Scaling");
            if (tabXml.DocumentElement != null)
            {
                tabXml.DocumentElement.AppendChild(scaling);
            }
            scaling.SetAttribute("Id", tabId + ".Scaling");
            XmlElement groupsElement = tabXml.CreateElement("Groups");
            if (tabXml.DocumentElement != null)
            {
                tabXml.DocumentElement.AppendChild(groupsElement);
            }
            groupsElement.SetAttribute("Id", tabId + ".Groups");
            int groupNumber = 0;
            SPList contextList = null;
            if (SPContext.Current.List != null)
            {
                using (SPSite site = new SPSite(SPContext.Current.Site.ID))
                {
                    using (SPWeb web = site.OpenWeb(SPContext.Current.Web.ID))
                    {
                        contextList = web.Lists[SPContext.Current.List.ID];
                    }
                }
            }
            foreach (RibbonItem.GroupInfo info in groups)
            {
                groupNumber++;
                // Uses the same ordering as the HTML view: size text, then Sequence with 0 counted
                // as 9999, then Title.
                IOrderedEnumerable<RibbonItem> enumerable = from ri in itemsByGroup[info.Name]
                    orderby ri.Size, (ri.Sequence == 0) ? 0x270f : ri.Sequence, ri.Title
                    select ri;
                string groupId = tabId + ".Groups.HelpGroup" + groupNumber;
                XmlElement groupElement = tabXml.CreateElement("Group");
                groupsElement.AppendChild(groupElement);
                groupElement.SetAttribute("Id", groupId);
                groupElement.SetAttribute("Title", info.Name);
                // Groups and buttons get sequences in steps of 5 in render order, so the third
                // group gets 15 and its second button gets 10.
                groupElement.SetAttribute("Sequence", (groupNumber * 5).ToString(CultureInfo.InvariantCulture));
                groupElement.SetAttribute("Template", tabId + ".Groups.HelpGroupTemplate");
                // Each group adds a MaxSize entry using the full layout and a Scale entry using
                // Popup. When space runs short, the ribbon can collapse groups to popups in group
                // order.
                XmlElement maxSize = tabXml.CreateElement("MaxSize");
                scaling.AppendChild(maxSize);
                maxSize.SetAttribute("Id", tabId + ".Scaling.MaxSize");
                maxSize.SetAttribute("Sequence", (groupNumber * 5).ToString(CultureInfo.InvariantCulture));
                maxSize.SetAttribute("GroupId", groupId);
                maxSize.SetAttribute("Size", "LargeMediumSmall");
                XmlElement scale = tabXml.CreateElement("Scale");
                scaling.AppendChild(scale);
                scale.SetAttribute("Id", tabId + ".Scaling.Scale");
                scale.SetAttribute("Sequence", (groupNumber * 5).ToString(CultureInfo.InvariantCulture));
                scale.SetAttribute("GroupId", groupId);
                scale.SetAttribute("Size", "Popup");
                XmlElement controls = tabXml.CreateElement("Controls");
                groupElement.AppendChild(controls);
                controls.SetAttribute("Id", groupId + ".Controls");
                int buttonNumber = 0;
                // Read once per group. An expired license keeps the buttons but swaps their
                // commands for an alert.
                bool isExpired = !LicenseManagement.IsNotExpired(license);
                bool isEditGroup = (addEditGroup && (from r in enumerable
                    where r.Viewer == "[EDIT MODE]"
                    select r).Any<RibbonItem>());
                foreach (RibbonItem item in enumerable)
                {
                    // Same bypass rule as the HTML view: edit-group buttons and
                    // ignorePermissionCheck skip HasPermissions, and skipped items get no id
                    // number.
                    if (!(isEditGroup || ignorePermissionCheck) && !HasPermissions(contextList, item, defaultLocale))
                    {
                        continue;
                    }
                    buttonNumber++;
                    XmlElement button = tabXml.CreateElement("Button");
                    controls.AppendChild(button);
                    string buttonId = groupId + ".Controls.RenmeToButton" + buttonNumber;
                    button.SetAttribute("Id", buttonId);
                    button.SetAttribute("Command", buttonId + ".Command");
                    button.SetAttribute("Sequence", (buttonNumber * 5).ToString(CultureInfo.InvariantCulture));
                    button.SetAttribute("ToolTipTitle", item.Title);
                    button.SetAttribute("ToolTipDescription", item.Description);
                    button.SetAttribute("LabelText", item.Title);
                    button.SetAttribute("TemplateAlias", item.Size);
                    // Both image sizes take the same icon; the template alias decides which one
                    // the ribbon shows.
                    button.SetAttribute("Image16by16", item.Icon);
                    button.SetAttribute("Image32by32", item.Icon);
                    if (isExpired)
                    {
                        if (license.IsTrial)
                        {
                            ribbonCommands.Add(new SPRibbonCommand(buttonId + ".Command", string.Format("alert('{0}');", GeneralUtilities.GetResourceString("TrialPeriodExpiredMessage").Replace("'", @"\'")), "true"));
                        }
                        else
                        {
                            ribbonCommands.Add(new SPRibbonCommand(buttonId + ".Command", string.Format("alert('{0}');", GeneralUtilities.GetResourceString("LicenseExpiredMessage").Replace("'", @"\'")), "true"));
                        }
                    }
                    else
                    {
                        // Only non-expired buttons reach the returned list. Expired ones still add
                        // a command, so the XML is kept.
                        list.Add(item);
                        bool canEdit = false;
                        if (isInEditMode)
                        {
                            if (((editInfo.LocalProviderList != null) && (item.RibbonProviderListId == editInfo.LocalProviderList.ID)) && editInfo.CanEditLocalProviderList())
                            {
                                canEdit = true;
                            }
                            else if (((editInfo.WebAppProviderList != null) && (item.RibbonProviderListId == editInfo.WebAppProviderList.ID)) && editInfo.CanEditWebAppProviderList())
                            {
                                canEdit = true;
                            }
                            else if (((editInfo.FarmProviderList != null) && (item.RibbonProviderListId == editInfo.FarmProviderList.ID)) && editInfo.CanEditFarmProviderList())
                            {
                                canEdit = true;
                            }
                        }
                        // Same FilterValue rewrite as in SetHyperlinkButtonAttributes: the
                        // RegularExpression token is removed and restored only when the item's
                        // help-tab pattern matches the current full address. A change to one copy
                        // needs the same change in the other.
                        string filterValue = item.FilterValue;
                        if (filterValue.Contains("RegularExpression"))
                        {
                            filterValue = filterValue.Replace("RegularExpression;", "").Replace(";RegularExpression", "").TrimEnd(new char[] { ';' });
                            string pattern = item.RegularExpressionHelpTabFilterValue;
                            if (!string.IsNullOrEmpty(pattern))
                            {
                                string currentUrl = SPUrlUtility.CombineUrl(HttpContext.Current.Request.Url.GetLeftPart(UriPartial.Authority), HttpContext.Current.Request.RawUrl);
                                bool isMatch = false;
                                try
                                {
                                    Regex regex = new Regex(pattern, RegexOptions.IgnoreCase);
                                    isMatch = regex.IsMatch(currentUrl);
                                }
                                catch (Exception exception)
                                {
                                    LoggingService.LogError(LoggingCategories.RibbonBuilder, "Unable to process the regular expression. Pattern: " + pattern + "; Source: " + currentUrl, exception);
                                }
                                if (isMatch)
                                {
                                    filterValue = filterValue + ";RegularExpression;";
                                }
                            }
                        }
                        string logActivityFormat = "RenmeToLogActivity(\"{0}\", \"{1}\", \"{2}\", \"{3}\", \"{4}\", \"{5}\", \"{6}\", \"{7}\", \"{8}\", \"{9}\", \"{10}\");";
                        object[] logActivityArgs = new object[11];
                        logActivityArgs[0] = SPHttpUtility.HtmlEncode(SPContext.Current.Site.MakeFullUrl(HttpContext.Current.Request.RawUrl));
                        logActivityArgs[1] = item.RibbonProviderWebApplicationId.ToString();
                        logActivityArgs[2] = item.RibbonProviderSiteId.ToString();
                        logActivityArgs[3] = item.RibbonProviderWebId.ToString();
                        logActivityArgs[4] = item.RibbonProviderListId.ToString();
                        logActivityArgs[5] = item.RibbonProviderItemId;
                        logActivityArgs[6] = item.UniqueId.ToString();
                        logActivityArgs[7] = item.Locale;
                        logActivityArgs[8] = filterValue;
                        logActivityArgs[9] = "";
                        // "Ribbon" identifies this tab as the source of the click in analytics.
                        logActivityArgs[10] = "Ribbon";
                        string logActivity = string.Format(logActivityFormat, logActivityArgs);
                        if (!LicenseManagement.IsAnalyticsSuported(license))
                        {
                            logActivity = string.Empty;
                        }
                        // Commands are chosen in this order: edit toggle, the three add buttons
                        // when their list exists, the edit page for editable items in edit mode,
                        // then the viewer. An add button whose list is null falls through to the
                        // viewer branches.
                        if (item.Viewer == "[EDIT MODE]")
                        {
                            ribbonCommands.Add(new SPRibbonCommand(buttonId + ".Command", "RenmeTo.Ribbon.PageComponent.instance.toggleHelpTabEditMode();", "true"));
                        }
                        else if ((item.Viewer == "[ADD LOCAL]") && (editInfo.LocalProviderList != null))
                        {
                            string addUrl = SPUrlUtility.CombineUrl(editInfo.LocalProviderList.ParentWeb.Url, GeneralUtilities.GetLayoutsFolder() + "ZentaRel.RenmeTo/ManageRenmeToHelpItem.aspx?mode=add");
                            ribbonCommands.Add(new SPRibbonCommand(buttonId + ".Command", string.Format("RenmeTo.Ribbon.PageComponent.instance.addHelpTabItem('{0}');", addUrl), "true"));
                        }
                        else if ((item.Viewer == "[ADD WEBAPP]") && (editInfo.WebAppProviderList != null))
                        {
                            string addUrl = SPUrlUtility.CombineUrl(editInfo.WebAppProviderList.ParentWeb.Url, GeneralUtilities.GetLayoutsFolder() + "ZentaRel.RenmeTo/ManageRenmeToHelpItem.aspx?mode=add");
                            ribbonCommands.Add(new SPRibbonCommand(buttonId + ".Command", string.Format("RenmeTo.Ribbon.PageComponent.instance.addHelpTabItem('{0}');", addUrl), "true"));
                        }
                        else if ((item.Viewer == "[ADD FARM]") && (editInfo.FarmProviderList != null))
                        {
                            string addUrl = SPUrlUtility.CombineUrl(editInfo.FarmProviderList.ParentWeb.Url, GeneralUtilities.GetLayoutsFolder() + "ZentaRel.RenmeTo/ManageRenmeToHelpItem.aspx?mode=add");
                            ribbonCommands.Add(new SPRibbonCommand(buttonId + ".Command", string.Format("RenmeTo.Ribbon.PageComponent.instance.addHelpTabItem('{0}');", addUrl), "true"));
                        }
                        else if (((isInEditMode && canEdit) && ((item.RibbonProviderWebUrl != null) && (item.RibbonProviderWebUrl.Length > 0))) && (item.RibbonProviderWebUrl != string.Empty))
                        {
                            string editUrl = SPUrlUtility.CombineUrl(item.RibbonProviderWebUrl, GeneralUtilities.GetLayoutsFolder() + "ZentaRel.RenmeTo/ManageRenmeToHelpItem.aspx?mode=edit&id=" + item.RibbonProviderItemId);
                            ribbonCommands.Add(new SPRibbonCommand(buttonId + ".Command", string.Format("RenmeTo.Ribbon.PageComponent.instance.editHelpTabItem('{0}');", editUrl), "true"));
                        }
                        else if (item.Viewer.ToLower() == "image")
                        {
                            ribbonCommands.Add(new SPRibbonCommand(buttonId + ".Command", string.Format("RenmeToOpenImage(\"{0}?ItemId={1}&ListId={2}&WebId={3}&SiteId={4}&Locale={5}&IsDlg={8}\", \"{7}\", {6});{9}", new object[] { SPUrlUtility.CombineUrl(SPContext.Current.Site.ServerRelativeUrl, GeneralUtilities.GetLayoutsFolder() + "ZentaRel.RenmeTo/MediaPage.aspx"), HttpUtility.UrlEncode(item.RibbonProviderItemId.ToString()), HttpUtility.UrlEncode(item.RibbonProviderListId.ToString()), HttpUtility.UrlEncode(item.RibbonProviderWebId.ToString()), HttpUtility.UrlEncode(item.RibbonProviderSiteId.ToString()), item.Locale, item.ShowInNewWindow.ToString().ToLower(), HttpUtility.JavaScriptStringEncode(HttpUtility.HtmlEncode(item.Title)), item.ShowInNewWindow ? "0&PopOut=true" : "1", logActivity }), "true"));
                        }
                        else if ((item.Viewer.ToLower() == "document") || (item.Viewer.ToLower() == "webpage"))
                        {
                            ribbonCommands.Add(new SPRibbonCommand(buttonId + ".Command", string.Format("RenmeToOpenPageOrDocument(\"{0}\", \"{1}\", {2});{3}", new object[] { HttpUtility.JavaScriptStringEncode(item.Link), HttpUtility.JavaScriptStringEncode(HttpUtility.HtmlEncode(item.Title)), item.ShowInNewWindow.ToString().ToLower(), logActivity }), "true"));
                        }
                        else
                        {
                            ribbonCommands.Add(new SPRibbonCommand(buttonId + ".Command", string.Format("RenmeToCallMediaPage(\"{0}?ItemId={1}&ListId={2}&WebId={3}&SiteId={4}&Locale={5}&IsDlg={8}\", \"{7}\", {6});{9}", new object[] { SPUrlUtility.CombineUrl(SPContext.Current.Site.ServerRelativeUrl, GeneralUtilities.GetLayoutsFolder() + "ZentaRel.RenmeTo/MediaPage.aspx"), HttpUtility.UrlEncode(item.RibbonProviderItemId.ToString()), HttpUtility.UrlEncode(item.RibbonProviderListId.ToString()), HttpUtility.UrlEncode(item.RibbonProviderWebId.ToString()), HttpUtility.UrlEncode(item.RibbonProviderSiteId.ToString()), item.Locale, item.ShowInNewWindow.ToString().ToLower(), EncodeTitle(item.Title), item.ShowInNewWindow ? "0&PopOut=true" : "1", logActivity }), "true"));
                        }
                    }
                }
            }
            // Every emitted button adds a command, expired or not, so a zero count means no button
            // passed the permission check. Both XML documents are then cleared, so callers add no
            // empty tab.
            if (ribbonCommands.Count == 0)
            {
                tabXml = null;
                groupTemplateXml = null;
            }
            return list;
        }

        /// <summary>
        /// Attribute-encodes the title, turns the "&amp;#39;" entity back into an apostrophe, and
        /// escapes the result for a JavaScript string. For Tom's "A&amp;B" the first two steps give
        /// Tom's &amp;quot;A&amp;amp;B&amp;quot;; JavaScriptStringEncode then escapes the
        /// apostrophe.
        /// </summary>
        private static string EncodeTitle(string title)
        {
            return HttpUtility.JavaScriptStringEncode(HttpUtility.HtmlAttributeEncode(title).Replace("&#39;", "'"));
        }

        /// <summary>
        /// Loads help items from the remote help service instead of the provider lists. The raw
        /// JSON is kept in the ASP.NET cache for eight hours (absolute) under a single key. On a
        /// cache miss the request runs inside an SPMonitoredScope, and any failure is logged and
        /// yields an empty dictionary. Items are kept when any of their scope names equals a filter
        /// value, ignoring case, and are grouped by group name under the default locale only.
        /// </summary>
        public static Dictionary<int, SortedDictionary<string, List<RibbonItem>>> GetItemsFromService(License license, List<string> customFilterValues, bool ignoreContextualFilter)
        {
            int defaultLocale = GeneralUtilities.GetDefaultLocale();
            // Fixed version number, sent with the locale in the query string.
            int version = 0x7e0;
            string json = null;
            Dictionary<int, SortedDictionary<string, List<RibbonItem>>> dictionary = new Dictionary<int, SortedDictionary<string, List<RibbonItem>>>();
            string key = string.Format("{0}HelpItems::RemoteItems", "RenmeTo::");
            if (HttpContext.Current != null)
            {
                // Without an HttpContext the cache is skipped, and the service is called on every
                // call.
                json = HttpContext.Current.Cache[key] as string;
            }
            if (string.IsNullOrEmpty(json))
            {
                try
                {
                    Microsoft.SharePoint.Utilities.SPMonitoredScope scope = new Microsoft.SharePoint.Utilities.SPMonitoredScope("RenmeTo RibbonBuilder - GetItemsFromService() - Web Request");
                    try
                    {
                        WebRequest request = WebRequest.Create(string.Format("https://helpitems.example/HelpApp.svc/GetLiteHelpItems?locale={0}&version={1}", defaultLocale, version));
                        using (WebResponse response = request.GetResponse())
                        using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                        {
                            json = reader.ReadToEnd();
                        }
                    }
                    finally
                    {
                        // The scope is disposed in finally, so the monitored section closes before
                        // the outer catch logs a failed request.
                        if (scope != null)
                        {
                            scope.Dispose();
                        }
                    }
                }
                catch (Exception exception)
                {
                    LoggingService.LogError(LoggingCategories.RibbonBuilder, "Unable to retrieve remote help items.", exception);
                    return dictionary;
                }
                if (HttpContext.Current != null)
                {
                    if (!string.IsNullOrEmpty(json))
                    {
                        // Cache.Add does not replace an existing entry, so a stale one is removed
                        // first for the new JSON and its expiry to take effect.
                        if (HttpContext.Current.Cache[key] != null)
                        {
                            HttpContext.Current.Cache.Remove(key);
                        }
                        HttpContext.Current.Cache.Add(key, json, null, DateTime.Now.AddHours(8.0), System.Web.Caching.Cache.NoSlidingExpiration, System.Web.Caching.CacheItemPriority.Normal, null);
                    }
                    else if (HttpContext.Current.Cache[key] != null)
                    {
                        HttpContext.Current.Cache.Remove(key);
                    }
                }
            }
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            RemoteHelpItem[] remoteItems = serializer.Deserialize<RemoteHelpItem[]>(json);
            // Contextual tokens are built for help-tab use. With ignoreContextualFilter they are
            // dropped, and only customFilterValues count.
            List<string> filterValues = GetFilterValues(customFilterValues, false);
            if (ignoreContextualFilter)
            {
                filterValues.Clear();
            }
            // With no filter values at all nothing can match, so an empty dictionary with no
            // locale key goes back; callers treat that like no items.
            if (((customFilterValues == null) || (customFilterValues.Count == 0)) && (filterValues.Count == 0))
            {
                return dictionary;
            }
            if (customFilterValues != null)
            {
                filterValues.AddRange(customFilterValues);
            }
            dictionary.Add(defaultLocale, new SortedDictionary<string, List<RibbonItem>>());
            // An item joins when any of its scope names equals any filter value, ignoring case;
            // this includes the RegularExpression token that GetFilterValues adds. Matching items
            // are grouped by group name, and each group becomes a list under the default locale.
            var groups = from itemGroup in (from item in remoteItems
                    where item.RenmeToScope.Any<string>(s => filterValues.Contains<string>(s, StringComparer.InvariantCultureIgnoreCase))
                    select item).GroupBy<RemoteHelpItem, string>(item => item.RenmeToGroup)
                select new { Group = itemGroup.Key, Items = itemGroup };
            foreach (var group in groups)
            {
                List<RibbonItem> groupItems = new List<RibbonItem>();
                dictionary[defaultLocale].Add(group.Group, groupItems);
                foreach (RemoteHelpItem remoteItem in group.Items)
                {
                    try
                    {
                        RibbonItem ribbonItem = new RibbonItem();
                        ribbonItem.Description = remoteItem.RenmeToDescription;
                        ribbonItem.Group = remoteItem.RenmeToGroup;
                        ribbonItem.GroupSequence = remoteItem.RenmeToGroupSequence;
                        ribbonItem.Icon = remoteItem.RenmeToIcon;
                        ribbonItem.Link = remoteItem.RenmeToMedia;
                        ribbonItem.Locale = defaultLocale;
                        ribbonItem.ShowInNewWindow = remoteItem.RenmeToShowInNewWindow;
                        // new Guid throws on a malformed source id. The catch logs it and skips
                        // only this item, since the item is added to its group further down.
                        ribbonItem.UniqueId = new Guid(remoteItem.RenmeToSourceId);
                        ribbonItem.Viewer = remoteItem.RenmeToViewer;
                        ribbonItem.Title = remoteItem.Title;
                        ribbonItem.RibbonProviderItemId = remoteItem.Id;
                        ribbonItem.Size = remoteItem.RenmeToSize;
                        // Remote items have empty provider ids, so the edit-mode checks that
                        // compare provider list ids never treat them as belonging to an editable
                        // list.
                        ribbonItem.RibbonProviderListId = Guid.Empty;
                        ribbonItem.RibbonProviderSiteId = Guid.Empty;
                        ribbonItem.RibbonProviderWebApplicationId = Guid.Empty;
                        ribbonItem.RibbonProviderWebId = Guid.Empty;
                        ribbonItem.Metadata = remoteItem.RenmeToMetadataXml;
                        SPFieldMultiChoiceValue scopeValues = new SPFieldMultiChoiceValue();
                        foreach (string scopeName in remoteItem.RenmeToScope)
                        {
                            scopeValues.Add(scopeName);
                        }
                        // SPFieldMultiChoiceValue renders the names as ";#a;#b;#". That is the
                        // shape FilterByRegex searches when it looks for ";#name;#".
                        ribbonItem.Scope = scopeValues.ToString();
                        ribbonItem.Permissions = remoteItem.RenmeToPermissions.ToList<string>();
                        groupItems.Add(ribbonItem);
                        // On plain http pages, links of Silverlight, image and default-video items
                        // are switched from https to http; other viewers keep their links.
                        if ((((ribbonItem.Viewer.ToLower() == "silverlight") || (ribbonItem.Viewer.ToLower() == "image")) || (ribbonItem.Viewer.ToLower() == "defaultvideo")) && (HttpContext.Current.Request.Url.Scheme == "http"))
                        {
                            ribbonItem.Link = ribbonItem.Link.Replace("https://", "http://");
                        }
                    }
                    catch (Exception exception2)
                    {
                        LoggingService.LogError(LoggingCategories.RibbonBuilder, "Unable to process remote help item: " + remoteItem.RenmeToSourceId, exception2);
                    }
                }
            }
            return dictionary;
        }

        /// <summary>
        /// Collects help items for the current site from up to three provider lists and merges
        /// them. The local list and the web-application hub list come from the current site, opened
        /// in its own zone. The farm hub list is read only for licenses other than Express and
        /// ExpressTrial; those two license types see local items only. A hub list is dropped when
        /// it repeats a lower list or when the lower list does not inherit from its hub. Each
        /// remaining list is queried through the list overload of GetItems.
        /// </summary>
        public static Dictionary<int, SortedDictionary<string, List<RibbonItem>>> GetItems(License license, List<string> customFilterValues, bool ignoreContextualFilter, bool isTargetInlineHelp)
        {
            if (license == null)
            {
                throw new SPException(GeneralUtilities.GetResourceString("License_GenericInvalid"));
            }
            SPList localProviderList = null;
            SPList webAppProviderList = null;
            using (SPSite site = new SPSite(SPContext.Current.Site.ID, SPContext.Current.Site.Zone))
            {
                localProviderList = SettingsUtilities.GetRenmeToHelpProviderList(site);
                webAppProviderList = SettingsUtilities.GetRenmeToHelpProviderWebApplicationHubList(site);
            }
            SPList farmProviderList = null;
            if ((license.LicenseType != LicenseType.Express) && (license.LicenseType != LicenseType.ExpressTrial))
            {
                farmProviderList = SettingsUtilities.GetRenmeToHelpProviderFarmHubList();
                // The farm hub is dropped when it is the same list as the web-application hub, or
                // when that hub does not inherit.
                if (((farmProviderList != null) && (webAppProviderList != null)) && ((farmProviderList.ID == webAppProviderList.ID) || !SettingsUtilities.GetHelpProviderListsInheritsHub(webAppProviderList)))
                {
                    farmProviderList = null;
                }
                // The web-application hub is dropped when it is the local list itself or when the
                // local list does not inherit. If the local list inherits but the web-application
                // hub does not, only local and web-application items remain.
                if (((webAppProviderList != null) && (localProviderList != null)) && ((webAppProviderList.ID == localProviderList.ID) || !SettingsUtilities.GetHelpProviderListsInheritsHub(localProviderList)))
                {
                    webAppProviderList = null;
                }
                // When no web-application hub is left, the farm hub is tested against the local
                // list directly; being the same list, or no inheritance, drops it.
                if (((farmProviderList != null) && (localProviderList != null)) && ((webAppProviderList == null) && ((farmProviderList.ID == localProviderList.ID) || !SettingsUtilities.GetHelpProviderListsInheritsHub(localProviderList))))
                {
                    farmProviderList = null;
                }
            }
            Dictionary<int, SortedDictionary<string, List<RibbonItem>>> farmItems = null;
            Dictionary<int, SortedDictionary<string, List<RibbonItem>>> webAppItems = null;
            Dictionary<int, SortedDictionary<string, List<RibbonItem>>> ribbonItems = null;
            if (localProviderList != null)
            {
                // The local list is read for every license type.
                ribbonItems = GetItems(localProviderList, customFilterValues, ignoreContextualFilter, isTargetInlineHelp);
            }
            if ((license.LicenseType != LicenseType.Express) && (license.LicenseType != LicenseType.ExpressTrial))
            {
                if (webAppProviderList != null)
                {
                    webAppItems = GetItems(webAppProviderList, customFilterValues, ignoreContextualFilter, isTargetInlineHelp);
                }
                if (farmProviderList != null)
                {
                    farmItems = GetItems(farmProviderList, customFilterValues, ignoreContextualFilter, isTargetInlineHelp);
                }
            }
            Dictionary<int, SortedDictionary<string, List<RibbonItem>>> mergedRibbonItems = new Dictionary<int, SortedDictionary<string, List<RibbonItem>>>();
            // Lists are merged in the order farm, web application, local. MergeRibbonItems keeps
            // the first item seen for each UniqueId within a locale and group, so a farm copy wins
            // over web-application and local copies in the same group.
            MergeRibbonItems(mergedRibbonItems, farmItems);
            MergeRibbonItems(mergedRibbonItems, webAppItems);
            MergeRibbonItems(mergedRibbonItems, ribbonItems);
            return mergedRibbonItems;
        }

        /// <summary>
        /// Copies items into mergedRibbonItems, creating locale and group entries as needed and
        /// skipping null dictionaries, locales and groups. Duplicates are judged by UniqueId within
        /// one locale and group only, so the same id under two group names is kept twice. The
        /// target gets new dictionaries and lists, but the RibbonItem objects themselves are shared
        /// with the source, which may be a cached dictionary.
        /// </summary>
        private static void MergeRibbonItems(Dictionary<int, SortedDictionary<string, List<RibbonItem>>> mergedRibbonItems, Dictionary<int, SortedDictionary<string, List<RibbonItem>>> ribbonItems)
        {
            if (ribbonItems != null)
            {
                foreach (int locale in ribbonItems.Keys)
                {
                    if (ribbonItems[locale] != null)
                    {
                        if (!mergedRibbonItems.ContainsKey(locale))
                        {
                            mergedRibbonItems.Add(locale, new SortedDictionary<string, List<RibbonItem>>());
                        }
                        foreach (string groupName in ribbonItems[locale].Keys)
                        {
                            if (ribbonItems[locale][groupName] != null)
                            {
                                if (!mergedRibbonItems[locale].ContainsKey(groupName))
                                {
                                    mergedRibbonItems[locale].Add(groupName, new List<RibbonItem>());
                                }
                                foreach (RibbonItem item in ribbonItems[locale][groupName])
                                {
                                    if ((from ri in mergedRibbonItems[locale][groupName] select ri).All<RibbonItem>(ri => ri.UniqueId != item.UniqueId))
                                    {
                                        mergedRibbonItems[locale][groupName].Add(item);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Decides whether the current user may see an item. Its Permissions hold SPBasePermissions
        /// names plus four wildcard tokens. The user passes when they hold any one of the resulting
        /// permissions on the current web: an OR, not an AND. Two token combinations pass without
        /// any check, and an empty list yields false, hiding the item. contextList is not read.
        /// </summary>
        public static bool HasPermissions(SPList contextList, RibbonItem ribbonItem, int locale)
        {
            List<string> permissions = ribbonItem.Permissions;
            // All three of AnyList, AnyListSetting and AnySiteSetting, or all three of AnyList,
            // AnyPersonal and AnySiteSetting, pass at once without querying the web.
            if ((permissions.Contains("AnyListPermission") && permissions.Contains("AnyListSettingPermission")) && permissions.Contains("AnySiteSettingPermission"))
            {
                return true;
            }
            if ((permissions.Contains("AnyListPermission") && permissions.Contains("AnyPersonalPermission")) && permissions.Contains("AnySiteSettingPermission"))
            {
                return true;
            }
            // The standard permission names for each wildcard come from the keys of RibbonItem's
            // locale-specific tables.
            List<string> standardListPermissions = RibbonItem.GetStandardListPermissions(locale).Keys.ToList<string>();
            List<string> standardPersonalPermissions = RibbonItem.GetStandardPersonalPermissions(locale).Keys.ToList<string>();
            List<string> standardSiteSettingsPermissions = RibbonItem.GetStandardSiteSettingsPermissions(locale).Keys.ToList<string>();
            List<string> permissionsToCheck = new List<string>();
            if (permissions.Contains("AnyListPermission"))
            {
                permissionsToCheck.AddRange(standardListPermissions);
            }
            if (permissions.Contains("AnyPersonalPermission"))
            {
                permissionsToCheck.AddRange(standardPersonalPermissions);
            }
            if (permissions.Contains("AnySiteSettingPermission"))
            {
                permissionsToCheck.AddRange(standardSiteSettingsPermissions);
            }
            // AnyListSettingPermission adds ManageAlerts and ManagePermissions. It also adds
            // AddAndCustomizePages when AnyListPermission is present, and ManageLists when
            // AnySiteSettingPermission is. ["AnyListSettingPermission"] alone therefore checks
            // just ManageAlerts and ManagePermissions.
            if (permissions.Contains("AnyListSettingPermission"))
            {
                if (!permissionsToCheck.Contains("ManageAlerts"))
                {
                    permissionsToCheck.Add("ManageAlerts");
                }
                if (!permissionsToCheck.Contains("ManagePermissions"))
                {
                    permissionsToCheck.Add("ManagePermissions");
                }
                if (permissions.Contains("AnyListPermission") && !permissionsToCheck.Contains("AddAndCustomizePages"))
                {
                    permissionsToCheck.Add("AddAndCustomizePages");
                }
                if (permissions.Contains("AnySiteSettingPermission") && !permissionsToCheck.Contains("ManageLists"))
                {
                    permissionsToCheck.Add("ManageLists");
                }
            }
            // Explicit permission names are added after the wildcard sets, skipping the four
            // tokens and any names already present.
            foreach (string permission in permissions)
            {
                if (((((permission != "AnyListPermission") && (permission != "AnyListSettingPermission")) && ((permission != "AnyPersonalPermission") && (permission != "AnySiteSettingPermission"))) && !permissionsToCheck.Contains(permission)) && !permissionsToCheck.Contains(permission))
                {
                    permissionsToCheck.Add(permission);
                }
            }
            bool flag = false;
            // The first granted permission ends the loop. A name that Enum.Parse cannot turn into
            // an SPBasePermissions value throws, is treated as not granted, and the loop moves on.
            foreach (string permissionName in permissionsToCheck)
            {
                try
                {
                    flag = SPContext.Current.Web.DoesUserHavePermissions((SPBasePermissions)Enum.Parse(typeof(SPBasePermissions), permissionName));
                    if (flag)
                    {
                        break;
                    }
                }
                catch
                {
                    flag = false;
                }
            }
            return flag;
        }

        /// <summary>
        /// Stores one provider list's items in the ASP.NET cache, only when the list's cache
        /// settings are on; the same call supplies the duration in minutes. The key is
        /// "RenmeTo::HelpItems::" plus the list id and the lower-cased filter key, with "__empty__"
        /// for an empty filter. A new entry gets an absolute expiry, an existing one is replaced
        /// through the indexer, and null items remove the entry.
        /// </summary>
        private static void SaveRibbonItemsToCache(Dictionary<int, SortedDictionary<string, List<RibbonItem>>> ribbonItems, SPList list, string filterValue)
        {
            if (HttpContext.Current != null)
            {
                int cacheMinutes;
                if (SettingsUtilities.GetHelpProviderListCacheSettings(list, out cacheMinutes))
                {
                    if (string.IsNullOrEmpty(filterValue))
                    {
                        filterValue = "__empty__";
                    }
                    LoggingService.LogMessage(LoggingCategories.RibbonBuilder, string.Format("Saving help items to cache for help provider list \"{0}\" and filter \"{1}\".", list.ID, filterValue));
                    string key = string.Format("{0}HelpItems::{1}::{2}", "RenmeTo::", list.ID, filterValue.ToLower());
                    if ((ribbonItems != null) && (HttpContext.Current.Cache[key] == null))
                    {
                        HttpContext.Current.Cache.Add(key, ribbonItems, null, DateTime.Now.AddMinutes(cacheMinutes), System.Web.Caching.Cache.NoSlidingExpiration, System.Web.Caching.CacheItemPriority.Normal, null);
                    }
                    else if ((ribbonItems != null) && (HttpContext.Current.Cache[key] != null))
                    {
                        HttpContext.Current.Cache[key] = ribbonItems;
                    }
                    else if ((ribbonItems == null) && (HttpContext.Current.Cache[key] != null))
                    {
                        HttpContext.Current.Cache.Remove(key);
                    }
                }
            }
        }

        /// <summary>
        /// Reads the entry written by SaveRibbonItemsToCache using the same key rules. It does not
        /// consult the list's cache settings, so any existing entry is used. Returns null without
        /// an HTTP context or on a cache miss.
        /// </summary>
        private static Dictionary<int, SortedDictionary<string, List<RibbonItem>>> GetRibbonItemsFromCache(SPList list, string filterValue)
        {
            if (HttpContext.Current == null)
            {
                return null;
            }
            if (string.IsNullOrEmpty(filterValue))
            {
                filterValue = "__empty__";
            }
            string key = string.Format("{0}HelpItems::{1}::{2}", "RenmeTo::", list.ID, filterValue.ToLower());
            return (HttpContext.Current.Cache[key] as Dictionary<int, SortedDictionary<string, List<RibbonItem>>>);
        }

        /// <summary>
        /// Builds the CAML Where clause that selects items whose RenmeToScope equals any filter
        /// value or is empty. CAML's Or takes exactly two children, so the Or elements nest and are
        /// all closed at the end. For values A and B the list becomes A, B, empty. The result is
        /// then
        /// &lt;Where&gt;&lt;Or&gt;&lt;Eq&gt;A&lt;/Eq&gt;&lt;Or&gt;&lt;Eq&gt;B&lt;/Eq&gt;&lt;IsNull/&gt;&lt;/Or&gt;&lt;/Or&gt;&lt;/Where&gt;,
        /// with FieldRef omitted here. Returns null when there are no values, or when the
        /// contextual filter is ignored and no custom values exist.
        /// </summary>
        private static string GetRenmeToScopeQuery(List<string> filterValues, List<string> customFilterValues, bool ignoreContextualFilter)
        {
            if ((filterValues.Count == 0) || (ignoreContextualFilter && (customFilterValues.Count == 0)))
            {
                return null;
            }
            StringBuilder builder = new StringBuilder();
            if (ignoreContextualFilter)
            {
                // When the contextual filter is ignored, the query is built from the custom values
                // alone.
                filterValues = new List<string>(customFilterValues);
            }
            // The appended empty value becomes the IsNull clause, so items with no scope are also
            // returned by the query.
            filterValues.Add("");
            builder.Append("<Where>");
            int openOrCount = 0;
            int valueIndex = 0;
            if (filterValues.Count > 1)
            {
                builder.Append("<Or>");
                openOrCount++;
            }
            foreach (string filterValue in filterValues)
            {
                if (string.IsNullOrEmpty(filterValue))
                {
                    builder.Append("<IsNull><FieldRef Name='RenmeToScope' /></IsNull>");
                }
                else
                {
                    // Values are XML-escaped with SecurityElement.Escape, so characters such as &
                    // or < cannot break the query text.
                    builder.AppendFormat("<Eq><FieldRef Name='RenmeToScope' /><Value Type='Choice'>{0}</Value></Eq>", SecurityElement.Escape(filterValue));
                }
                // After each value except the last two, another Or is opened, giving count minus
                // one Or elements for count values; with two values only the Or opened above is
                // used.
                if (valueIndex < (filterValues.Count - 2))
                {
                    builder.Append("<Or>");
                    openOrCount++;
                }
                valueIndex++;
            }
            for (int i = 0; i < openOrCount; i++)
            {
                builder.Append("</Or>");
            }
            builder.Append("</Where>");
            LoggingService.LogMessage(LoggingCategories.RibbonBuilder, "CAML Query for RenmeToScope Filter: " + builder);
            return builder.ToString();
        }

        /// <summary>
        /// Reads the help items of one provider list for the current page, keyed by locale and then
        /// group name. Help-tab reads filter by scope through a CAML query; inline reads take every
        /// item with a non-empty selector. Results are cached per list and filter key before the
        /// regular-expression pass, because that pass depends on the current URL, which the key
        /// does not include. A cache hit therefore runs FilterByRegex again. Returns null for a
        /// null or empty list, or when there is nothing to filter on.
        /// </summary>
        public static Dictionary<int, SortedDictionary<string, List<RibbonItem>>> GetItems(SPList list, List<string> customFilterValues, bool ignoreContextualFilter, bool isTargetInlineHelp)
        {
            if ((list == null) || (list.ItemCount == 0))
            {
                return null;
            }
            int defaultLocale = GeneralUtilities.GetDefaultLocale();
            Dictionary<int, SortedDictionary<string, List<RibbonItem>>> ribbonItems = new Dictionary<int, SortedDictionary<string, List<RibbonItem>>>();
            SPQuery query = new SPQuery();
            List<string> filterValues = new List<string>();
            if (!ignoreContextualFilter)
            {
                filterValues = GetFilterValues(customFilterValues, isTargetInlineHelp);
            }
            // Without custom or contextual values, and outside the ignore and inline modes, no
            // scope can match, so the list is not queried.
            if (((customFilterValues == null) || (customFilterValues.Count == 0)) && (((filterValues.Count == 0) && !ignoreContextualFilter) && !isTargetInlineHelp))
            {
                return null;
            }
            if (customFilterValues != null)
            {
                filterValues.AddRange(customFilterValues);
            }
            // Sorting makes the cache key independent of value order: WebPage and
            // RegularExpression in either order give "RegularExpression||WebPage".
            filterValues.Sort();
            string filterKey = string.Join("||", filterValues.ToArray());
            if (isTargetInlineHelp)
            {
                // All inline reads of a list share one cache entry, since the selector query does
                // not depend on the page.
                filterKey = "||isTargetInlineHelp||";
            }
            LoggingService.LogMessage(LoggingCategories.RibbonBuilder, string.Format("Using filter value \"{1}\" for help provider list \"{0}\".", list.ID, filterKey));
            Dictionary<int, SortedDictionary<string, List<RibbonItem>>> cachedItems = GetRibbonItemsFromCache(list, filterKey);
            if (cachedItems != null)
            {
                LoggingService.LogMessage(LoggingCategories.RibbonBuilder, string.Format("Using cached help items for help provider list \"{0}\" and filter \"{1}\".", list.ID, filterKey));
                if (isTargetInlineHelp)
                {
                    return cachedItems;
                }
                return FilterByRegex(cachedItems, filterValues, customFilterValues, ignoreContextualFilter);
            }
            if (isTargetInlineHelp)
            {
                // Inline help selects items whose RenmeToSelector is neither null nor empty,
                // whatever their scope.
                query.Query = string.Format("<Where><And><IsNotNull><FieldRef Name='{0}' /></IsNotNull><Neq><FieldRef Name='{0}' /><Value Type='Text'></Value></Neq></And></Where>", "RenmeToSelector");
            }
            else
            {
                query.Query = GetRenmeToScopeQuery(filterValues, customFilterValues, ignoreContextualFilter);
            }
            // True when the only filter value is the regular-expression token for the current
            // mode; items without metadata XML are then skipped below.
            bool isRegularExpressionOnly = (((filterValues.Count == 1) && (filterValues[0] == "RegularExpression")) && !isTargetInlineHelp) || (((filterValues.Count == 1) && (filterValues[0] == "RegularExpressionInlineHelp")) && isTargetInlineHelp);
            foreach (SPListItem item in list.GetItems(query))
            {
                string metadataXml = "";
                if (item[list.Fields.GetFieldByInternalName("RenmeToMetadataXml").Id] != null)
                {
                    metadataXml = item[list.Fields.GetFieldByInternalName("RenmeToMetadataXml").Id].ToString();
                }
                if ((!ignoreContextualFilter && isRegularExpressionOnly) && string.IsNullOrEmpty(metadataXml))
                {
                    continue;
                }
                string scope = "";
                if (item[list.Fields.GetFieldByInternalName("RenmeToScope").Id] != null)
                {
                    scope = item[list.Fields.GetFieldByInternalName("RenmeToScope").Id].ToString();
                }
                // Help-tab reads skip items without a scope, and inline reads skip items without a
                // selector.
                if (!isTargetInlineHelp && string.IsNullOrEmpty(scope))
                {
                    continue;
                }
                string selector = "";
                if (item[list.Fields.GetFieldByInternalName("RenmeToSelector").Id] != null)
                {
                    selector = item[list.Fields.GetFieldByInternalName("RenmeToSelector").Id].ToString();
                }
                if (isTargetInlineHelp && string.IsNullOrEmpty(selector))
                {
                    continue;
                }
                // One list item may yield several RibbonItems; each is filed under its own locale
                // and group.
                List<RibbonItem> itemRibbonItems = RibbonItem.GetRibbonItems(item, isTargetInlineHelp, defaultLocale);
                if (itemRibbonItems != null)
                {
                    foreach (RibbonItem ribbonItem in itemRibbonItems)
                    {
                        // Every item records the filter values it was loaded with, joined by
                        // semicolons. SetHyperlinkButtonAttributes and GetRibbonTab pass this
                        // value to analytics.
                        ribbonItem.FilterValue = string.Join(";", filterValues.ToArray());
                        if (!ribbonItems.ContainsKey(ribbonItem.Locale))
                        {
                            ribbonItems.Add(ribbonItem.Locale, new SortedDictionary<string, List<RibbonItem>>());
                        }
                        if (!ribbonItems[ribbonItem.Locale].ContainsKey(ribbonItem.Group))
                        {
                            ribbonItems[ribbonItem.Locale].Add(ribbonItem.Group, new List<RibbonItem>());
                        }
                        // Within one locale and group, a UniqueId is stored once; the first list
                        // item to carry it wins.
                        if ((from ri in ribbonItems[ribbonItem.Locale][ribbonItem.Group] select ri).All<RibbonItem>(ri => ri.UniqueId != ribbonItem.UniqueId))
                        {
                            ribbonItems[ribbonItem.Locale][ribbonItem.Group].Add(ribbonItem);
                        }
                    }
                }
            }
            // Saved before FilterByRegex, so the cache holds the scope-filtered set and the URL
            // test is repeated on each request.
            SaveRibbonItemsToCache(ribbonItems, list, filterKey);
            if (isTargetInlineHelp)
            {
                return ribbonItems;
            }
            return FilterByRegex(ribbonItems, filterValues, customFilterValues, ignoreContextualFilter);
        }

        /// <summary>
        /// Keeps the items that suit the current URL, building a new dictionary. An item stays when
        /// it has no help-tab pattern or its pattern matches the full current address. Otherwise it
        /// stays only if its Scope holds one of the filter values, compared as ";#value;#" without
        /// regard to case. With the contextual filter ignored, the custom values are used for that
        /// scope test, and with no custom values every item stays. For example, Scope
        /// ";#WebPage;#Tasks;#" with filter value "tasks" and a failing pattern is kept through the
        /// scope test.
        /// </summary>
        private static Dictionary<int, SortedDictionary<string, List<RibbonItem>>> FilterByRegex(Dictionary<int, SortedDictionary<string, List<RibbonItem>>> ribbonItems, List<string> filterValues, List<string> customFilterValues, bool ignoreContextualFilter)
        {
            // With nothing to filter on, the input is returned as it is, which may be the cached
            // dictionary itself.
            if (ignoreContextualFilter && (filterValues.Count == 0))
            {
                return ribbonItems;
            }
            Dictionary<int, SortedDictionary<string, List<RibbonItem>>> dictionary = new Dictionary<int, SortedDictionary<string, List<RibbonItem>>>();
            foreach (int locale in ribbonItems.Keys)
            {
                foreach (string groupName in ribbonItems[locale].Keys)
                {
                    foreach (RibbonItem item in ribbonItems[locale][groupName])
                    {
                        bool isMatch;
                        string pattern = item.RegularExpressionHelpTabFilterValue;
                        if (string.IsNullOrEmpty(pattern))
                        {
                            isMatch = true;
                        }
                        else
                        {
                            string currentUrl = SPUrlUtility.CombineUrl(HttpContext.Current.Request.Url.GetLeftPart(UriPartial.Authority), HttpContext.Current.Request.RawUrl);
                            isMatch = false;
                            try
                            {
                                Regex regex = new Regex(pattern, RegexOptions.IgnoreCase);
                                isMatch = regex.IsMatch(currentUrl);
                            }
                            catch (Exception exception)
                            {
                                LoggingService.LogError(LoggingCategories.RibbonBuilder, "Unable to process the regular expression. Pattern: " + pattern + "; Source: " + currentUrl, exception);
                            }
                        }
                        if (ignoreContextualFilter && (customFilterValues.Count == 0))
                        {
                            isMatch = true;
                        }
                        if (!isMatch)
                        {
                            if (ignoreContextualFilter)
                            {
                                foreach (string customFilterValue in customFilterValues)
                                {
                                    if (item.Scope.ToLowerInvariant().Contains(";#" + customFilterValue.ToLowerInvariant() + ";#"))
                                    {
                                        isMatch = true;
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                foreach (string filterValue in filterValues)
                                {
                                    // The regular-expression tokens are skipped here because they
                                    // name a kind of filter, not a scope value.
                                    if (((filterValue != "RegularExpression") && (filterValue != "RegularExpressionInlineHelp")) && item.Scope.ToLowerInvariant().Contains(";#" + filterValue.ToLowerInvariant() + ";#"))
                                    {
                                        isMatch = true;
                                        break;
                                    }
                                }
                            }
                        }
                        if (isMatch)
                        {
                            if (!dictionary.ContainsKey(item.Locale))
                            {
                                dictionary.Add(item.Locale, new SortedDictionary<string, List<RibbonItem>>());
                            }
                            if (!dictionary[item.Locale].ContainsKey(item.Group))
                            {
                                dictionary[item.Locale].Add(item.Group, new List<RibbonItem>());
                            }
                            dictionary[item.Locale][item.Group].Add(item);
                        }
                    }
                }
            }
            return dictionary;
        }

        /// <summary>
        /// Derives scope tokens for the current page, only when no custom values are given;
        /// otherwise the result is empty. On a list page it yields a settings-page or
        /// permissions-page token, or a scope name from the list's base template. On other pages it
        /// tests layouts pages and URL patterns in order and takes the first match. A
        /// regular-expression token for help-tab or inline mode closes the list. A plain custom
        /// list view gives "100", "GenericList", "RegularExpression".
        /// </summary>
        private static List<string> GetFilterValues(List<string> customFilterValues, bool isTargetInlineHelp)
        {
            List<string> list = new List<string>();
            if ((customFilterValues == null) || (customFilterValues.Count == 0))
            {
                if (SPContext.Current.List != null)
                {
                    if (IsLayoutsPageMatch("listedit.aspx") || IsLayoutsPageMatch("survedit.aspx"))
                    {
                        if (SPContext.Current.List is SPDocumentLibrary)
                        {
                            list.Add("LibrarySettingsPage");
                        }
                        else
                        {
                            list.Add("ListSettingsPage");
                        }
                    }
                    else if (IsLayoutsPageMatch("user.aspx"))
                    {
                        list.Add("ListPermissionsPage");
                    }
                    else
                    {
                        // The default scope is the enum name of the base template; the branches
                        // below override it for specific templates.
                        string listScope = SPContext.Current.List.BaseTemplate.ToString();
                        int baseTemplateId = (int)SPContext.Current.List.BaseTemplate;
                        if (SPContext.Current.List.BaseTemplate == SPListTemplateType.WebPageLibrary)
                        {
                            // A web page or publishing page library counts as a single page when
                            // page info exists and no list view is showing; otherwise it counts as
                            // the library.
                            if ((SPContext.Current.ContextPageInfo != null) && ((SPContext.Current.ViewContext == null) || (SPContext.Current.ViewContext.View == null)))
                            {
                                listScope = "WebPage";
                            }
                        }
                        else if (baseTemplateId == PublishingPagesLibraryTemplateId)
                        {
                            listScope = "PublishingPagesLibrary";
                            if ((SPContext.Current.ContextPageInfo != null) && ((SPContext.Current.ViewContext == null) || (SPContext.Current.ViewContext.View == null)))
                            {
                                listScope = "PublishingPage";
                            }
                        }
                        else if (SPContext.Current.List.BaseTemplate == SPListTemplateType.SlideLibrary)
                        {
                            listScope = "SlideLibrary";
                        }
                        else if (SPContext.Current.List.BaseTemplate == SPListTemplateType.PromotedLinks)
                        {
                            listScope = "PromotedLinks";
                        }
                        else if (baseTemplateId == CommunityCategoriesTemplateId)
                        {
                            listScope = "CommunityCategories";
                        }
                        else if (baseTemplateId == CommunityMembersTemplateId)
                        {
                            listScope = "CommunityMembers";
                        }
                        else if (baseTemplateId == CommunityReportsTemplateId)
                        {
                            listScope = "CommunityReportsList";
                        }
                        else if ((SPContext.Current.List.BaseTemplate == SPListTemplateType.DiscussionBoard) && (SPContext.Current.Web.WebTemplate.ToLowerInvariant() == "community"))
                        {
                            listScope = "CommunityDiscussionBoard";
                        }
                        else if (((SPContext.Current.List.BaseTemplate == SPListTemplateType.GenericList) && (SPContext.Current.Web.WebTemplate.ToLowerInvariant() == "community")) && (SPContext.Current.List.RootFolder.Name == "Badges"))
                        {
                            listScope = "CommunityBadges";
                        }
                        else
                        {
                            // Only templates without a named case also add their numeric template
                            // id, so help items can target a template by number as well as by enum
                            // name.
                            list.Add(((int)SPContext.Current.List.BaseTemplate).ToString());
                        }
                        // Two enum names are mapped to the scope names stored in help items:
                        // Announcements to AnnouncementList, and TasksWithTimelineAndHierarchy to
                        // Tasks.
                        if (listScope == "Announcements")
                        {
                            listScope = "AnnouncementList";
                        }
                        else if (listScope == "TasksWithTimelineAndHierarchy")
                        {
                            listScope = "Tasks";
                        }
                        list.Add(listScope);
                    }
                }
                else if (IsLayoutsPageMatch("settings.aspx"))
                {
                    list.Add("SiteSettingsPage");
                }
                else if (IsLayoutsPageMatch("viewlsts.aspx"))
                {
                    list.Add("SiteContentsPage");
                }
                else if (IsLayoutsPageMatch("user.aspx"))
                {
                    list.Add("SitePermissionsPage");
                }
                else if (IsLayoutsPageMatch("people.aspx"))
                {
                    list.Add("PeopleAndGroupsPage");
                }
                else if (IsLayoutsPageMatch("nintexworkflow/"))
                {
                    list.Add("NintexPage");
                }
                else if (HttpContext.Current.Request.Url.ToString().ToLower().Contains("/default.aspx") && (SPContext.Current.Web.WebTemplate == "BLOG"))
                {
                    list.Add("Posts");
                }
                else if (HttpContext.Current.Request.Url.ToString().ToLower().Contains("/default.aspx") && (SPContext.Current.Web.WebTemplate == "PROJECTSITE"))
                {
                    list.Add("ProjectSitesPages");
                }
                else if (HttpContext.Current.Request.Url.ToString().ToLower().Contains("/default.aspx") && (SPContext.Current.Web.WebTemplate == "SPSMSITEHOST"))
                {
                    list.Add("MySitesNewsfeedPage");
                }
                else if ((HttpContext.Current.Request.Url.ToString().ToLower().Contains("/person.aspx") && (SPContext.Current.Web.WebTemplate == "SPSMSITEHOST")))
                {
                    list.Add("MySitesAboutMePage");
                }
                else if (HttpContext.Current.Request.Url.ToString().ToLower().Contains("zentarel.renmeto/managerenmetohelpitem"))
                {
                    list.Add("RenmeTo");
                }
                else if (!IsLayoutsPageMatch(""))
                {
                    list.Add("WebPage");
                }
                // The closing token lets items scoped only by a URL pattern be loaded, so
                // FilterByRegex can then test them against the address.
                if (!isTargetInlineHelp)
                {
                    list.Add("RegularExpression");
                }
                else
                {
                    list.Add("RegularExpressionInlineHelp");
                }
            }
            return list;
        }

        /// <summary>
        /// True when the lower-cased request URL contains the layouts folder for version 14 or 15
        /// followed by layoutsPage, or the version-15 start.aspx form with the page after the hash.
        /// Only the URL is lower-cased, so layoutsPage must be given in lower case.
        /// </summary>
        private static bool IsLayoutsPageMatch(string layoutsPage)
        {
            if ((HttpContext.Current.Request.Url.ToString().ToLower().Contains(GeneralUtilities.GetLayoutsFolder(14) + layoutsPage) || HttpContext.Current.Request.Url.ToString().ToLower().Contains(GeneralUtilities.GetLayoutsFolder(15) + layoutsPage)) || HttpContext.Current.Request.Url.ToString().ToLower().Contains(GeneralUtilities.GetLayoutsFolder(15) + "start.aspx#/_layouts/15/" + layoutsPage))
            {
                return true;
            }
            return false;
        }
    }
}
