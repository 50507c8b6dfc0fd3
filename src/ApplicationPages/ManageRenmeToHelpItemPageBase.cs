/*
 * Adds, edits or shows one help item, which is stored as a list item in the help provider list of
 * the current site collection. On the first request, OnLoad reads the mode and id from the query
 * string, fills the check box lists, icons, locales and groups, and copies the item's columns and
 * its per-locale XML into the controls. Later postbacks rely on view state for the mode, the item
 * id, the cached XML and the known group names. The per-locale fields live only in that XML:
 * SetXmlFromFields writes the shown locale into it and SetFieldsFromXml loads another locale from
 * it, so the shown locale must be flushed before a new one is loaded. Save checks the input,
 * builds the scope, selector and permission values, writes them with the XML to the list item and
 * clears the help item cache; Save, Delete and Cancel then either close the dialog or redirect to
 * the items page.
 */
namespace ZentaRel.RenmeTo.ApplicationPages
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Security;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Web.UI;
    using System.Web.UI.HtmlControls;
    using System.Web.UI.WebControls;
    using System.Xml;
    using Data;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Publishing.WebControls;
    using Microsoft.SharePoint.Utilities;
    using Microsoft.SharePoint.WebControls;
    using Utilities;

    /// <summary>
    /// The base page class for the application page that manages a single help item.
    /// </summary>
    public class ManageRenmeToHelpItemPageBase : LayoutsPageBase
    {
        /// <summary>
        /// The user interface mode for the editor application page  
        /// </summary>
        private enum PageUIMode
        {
            /// <summary>
            /// Add is also the result for an empty or unknown mode string and for a page with no
            /// mode in view state, so it is the fallback everywhere the mode is parsed.
            /// </summary>
            Add,
            Edit,
            Display
        }

        /// <summary>
        /// The cached license.
        /// </summary>
        private License _license;

        /// <summary>
        /// Its values are locale ids as invariant strings, with "0" for the language-neutral entry
        /// that PopulateLocales adds first. OnInit registers it for asynchronous postback, so a
        /// change refreshes the update panels without a full page load.
        /// </summary>
        protected DropDownList localeDropDownList;
        protected UpdatePanel ribbonItemUpdatePanel;
        /// <summary>
        /// Holds the locale whose fields are on screen, as set by SetFieldsFromXml.
        /// SetXmlFromFields reads this field rather than the drop-down, so after the drop-down
        /// changes, the typed values are still stored under the locale they were entered for.
        /// </summary>
        protected HiddenField localeHiddenField;
        protected Literal localeLiteral;
        /// <summary>
        /// When the shown locale has known groups, the first item is "&lt;new&gt;" with an empty
        /// value. SetXmlFromFields uses this list only when it is enabled and a real group is
        /// chosen; otherwise the group comes from newGroupTextBox.
        /// </summary>
        protected DropDownList existingGroupDropDownList;
        protected InputFormTextBox newGroupTextBox;
        protected InputFormTextBox titleTextBox;
        protected InputFormTextBox descriptionTextBox;
        protected InputFormTextBox linkTextBox;
        protected CheckBox newWindowCheckBox;
        protected DropDownList viewerDropDownList;
        /// <summary>
        /// The first item is "&lt;custom&gt;" with an empty value, which tells Save to take the URL
        /// from iconUrlTextBox. Every other value is an absolute icon URL built by PopulateIcons
        /// for the current site.
        /// </summary>
        protected DropDownList iconUrlDropDownList;
        protected InputFormTextBox iconUrlTextBox;
        protected DropDownList sizeDropDownList;
        protected CheckBoxList scopeListsCheckBoxList;
        protected CheckBoxList scopeLibrariesCheckBoxList;
        protected CheckBoxList scopePagesCheckBoxList;
        protected CheckBoxList scopeSettingsCheckBoxList;
        protected CheckBoxList scopeOtherCheckBoxList;
        protected InputFormTextBox customScopeTextBox;
        protected InputFormTextBox regexScopeTextBox;
        protected InputFormTextBox regexInlineHelpScopeTextBox;
        protected CheckBoxList selectorListsCheckBoxList;
        protected CheckBoxList selectorLibrariesCheckBoxList;
        protected CheckBoxList selectorPagesCheckBoxList;
        protected CheckBoxList selectorListSettingsCheckBoxList;
        protected CheckBoxList selectorLibrarySettingsCheckBoxList;
        protected CheckBoxList selectorSiteSettingsCheckBoxList;
        protected CheckBoxList selectorOtherCheckBoxList;
        protected InputFormTextBox customSelectorTextBox;
        protected HtmlInputButton linkPreview;
        protected InputFormTextBox autoShowOnLoadTextBox;
        protected DateTimeControl autoShowAfterDateTime;
        protected InputFormTextBox sequenceTextBox;
        protected UpdatePanel permissionsUpdatePanel;
        protected CheckBox listPermissionsAlwaysShowCheckBox;
        protected CheckBoxList listPermissionsCheckBoxList;
        protected CheckBox personalPermissionsAlwaysShowCheckBox;
        protected CheckBoxList personalPermissionsCheckBoxList;
        protected CheckBox siteSettingsPermissionsAlwaysShowCheckBox;
        protected CheckBoxList siteSettingsPermissionsCheckBoxList;
        protected Literal pageError;
        protected Button okayButton1;
        protected Button cancelButton1;
        protected Button deleteButton1;
        protected Button okayButton2;
        protected Button cancelButton2;
        protected Button deleteButton2;
        protected Button saveAsNewButton1;
        protected Button saveAsNewButton2;
        protected Literal invalidLicenseLiteral;
        protected PlaceHolder propertySheetPlaceHolder;
        protected Label editingScopeLabel;
        protected Label viewerDeprecatedLabel;
        protected PlaceHolder linkAssetUrlSelectorPlaceHolder;
        protected PlaceHolder iconAssetUrlSelectorPlaceHolder;
        /// <summary>
        /// Both pickers are created in CreateChildControls and stay null on the Standard SKU or
        /// when building them throws, so any code that touches them must test for null first.
        /// </summary>
        protected AssetUrlSelector linkAssetUrlSelector;
        protected AssetUrlSelector iconAssetUrlSelector;

        /// <summary>
        /// Gets or sets the ListItemId for the editor page (where -1 indicates an add item)
        /// </summary>
        private int ListItemId
        {
            // The id is kept in view state as an invariant-culture string and parsed back on each
            // read. When nothing is stored, or the stored text is empty, the getter returns -1, so
            // callers treat any value of zero or less as "no item yet". For example, a query
            // string id of 12 is stored as "12" and read back as 12.
            get
            {
                var storedValue = ViewState["ListItemId"];

                if (storedValue != null)
                {
                    var id = (string)storedValue;
                    if (!string.IsNullOrEmpty(id))
                        return int.Parse(id, CultureInfo.InvariantCulture);
                }

                return -1;
            }

            set
            {
                // The value is written with the invariant culture so the parse in the getter reads
                // it back the same way under any thread culture.
                ViewState["ListItemId"] = value.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Gets a value indicating whether the page requires site administrator rights
        /// </summary>
        protected override bool RequireSiteAdministrator
        {
            // Returning true makes the layouts base page demand a site collection administrator
            // before the page runs, on top of the rights named below.
            get { return true; }
        }

        /// <summary>
        /// Gets the required rights - for this page, manage lists permission is required to edit
        /// </summary>
        protected override SPBasePermissions RightsRequired
        {
            // The base page checks this permission on the current web before the page code runs.
            get { return SPBasePermissions.ManageLists; }
        }

        /// <summary>
        /// Gets or sets the page UI mode (display, edit, add)
        /// </summary>
        private PageUIMode UIMode
        {
            get
            {
                // The mode is stored as its enum name ("Add", "Edit" or "Display") and parsed back
                // case-insensitively. A missing value gives Add, which is the state on the first
                // request until OnLoad sets the mode from the query string.
                var storedValue = ViewState["UIMode"];

                if (storedValue != null)
                {
                    return PageUIModeFromString((string)storedValue);
                }

                return PageUIMode.Add;
            }

            set
            {
                ViewState["UIMode"] = value.ToString();
            }
        }

        /// <summary>
        /// Gets or sets the cached XML representation of the RenmeTo item being edited
        /// </summary>
        private string RenmeToXml
        {
            get
            {
                // The XML has an Items root with one Item element per locale. Each Item carries
                // Locale (an empty string for the language-neutral entry), Title, Link,
                // Description, ShowInNewWindow, Viewer and Group attributes. The value is null in
                // Add mode until SetXmlFromFields first writes it.
                return (string)ViewState["RenmeToXml"];
            }

            set
            {
                ViewState["RenmeToXml"] = value;
            }
        }

        /// <summary>
        /// Gets or sets the default group names for help items (per locale).  Calculated when the page is loaded.
        /// </summary>
        public Dictionary<int, List<string>> DefaultGroups
        {
            get
            {
                // When nothing is stored, a new empty dictionary is returned and not saved, so
                // adding to the result has no lasting effect; callers must assign the whole
                // dictionary through the setter, as LoadGroups does. Keys are locale ids, with 0
                // for Items that have no Locale value.
                if (ViewState["DefaultGroups"] == null)
                {
                    return new Dictionary<int, List<string>>();
                }

                return (Dictionary<int, List<string>>)ViewState["DefaultGroups"];
            }

            set
            {
                ViewState["DefaultGroups"] = value;
            }
        }

        /// <summary>
        /// Method invoked on the initialization of the control hierarchy.  Adds a script manager to the page if need be
        /// and registers the controls used for asynchronous postbacks.
        /// </summary>
        /// <param name="e">
        /// An <see cref="EventArgs"/> that contains the event data.
        /// </param>
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);

            // The update panels on this page need a script manager. One is added as the first
            // control of the form only when the master page or page does not already supply one.
            if (ScriptManager.GetCurrent(Page) == null)
            {
                Page.Form.Controls.AddAt(0, new ScriptManager());
            }

            var current = ScriptManager.GetCurrent(Page);

            if (current != null)
            {
                // These four controls trigger partial postbacks, so changing the locale or an
                // always show check box refreshes only the update panels that their handlers
                // update.
                current.RegisterAsyncPostBackControl(localeDropDownList);
                current.RegisterAsyncPostBackControl(listPermissionsAlwaysShowCheckBox);
                current.RegisterAsyncPostBackControl(personalPermissionsAlwaysShowCheckBox);
                current.RegisterAsyncPostBackControl(siteSettingsPermissionsAlwaysShowCheckBox);
            }
        }

        /// <summary>
        /// Create the child controls necessary for additional setup/configuration of the application page.  Here we need
        /// to add in the asset URL controls for menu selection for the locate asset picker.
        /// </summary>
        protected override void CreateChildControls()
        {
            base.CreateChildControls();

            var sku = GeneralUtilities.GetSharePointSku();

            // The asset pickers are only built on SKUs other than Standard. If building
            // one fails, the selector is set to null and its placeholder emptied, so the page
            // still renders without that picker, and DisableEditing checks for null before using
            // it.
            if (sku != GeneralUtilities.SharePointSku.Standard)
            {
                try
                {
                    iconAssetUrlSelector = new AssetUrlSelector();
                    iconAssetUrlSelector.ID = "iconAssetUrlSelector";
                    iconAssetUrlSelector.UseImageAssetPicker = true;
                    // The picker hands the chosen asset to the client function named here, and its
                    // own URL text box is hidden, so the page's icon text box receives the value.
                    iconAssetUrlSelector.ClientCallback = "updateIconTextBox";
                    iconAssetUrlSelector.AssetUrlTextBoxVisible = false;
                    this.iconAssetUrlSelectorPlaceHolder.Controls.Add(this.iconAssetUrlSelector);
                }
                catch
                {
                    this.iconAssetUrlSelector = null;
                    this.iconAssetUrlSelectorPlaceHolder.Controls.Clear();
                }

                try
                {
                    linkAssetUrlSelector = new AssetUrlSelector();
                    linkAssetUrlSelector.ID = "linkAssetUrlSelector";
                    // Like the icon picker, this one passes its choice to a named client function
                    // and hides its own text box; it differs only in not using the image picker.
                    linkAssetUrlSelector.ClientCallback = "updateLinkTextBox";
                    linkAssetUrlSelector.AssetUrlTextBoxVisible = false;
                    this.linkAssetUrlSelectorPlaceHolder.Controls.Add(this.linkAssetUrlSelector);
                }
                catch
                {
                    this.linkAssetUrlSelector = null;
                    this.linkAssetUrlSelectorPlaceHolder.Controls.Clear();
                }
            }
        }

        /// <summary>
        /// Method invoked when the server control is loaded into the Page object.  This method will handle 
        /// populating the UI with categories and keywords and obtaining state for the edit case.
        /// </summary>
        /// <param name="args">
        /// An <see cref="EventArgs"/> that contains the event data.
        /// </param>
        protected override void OnLoad(EventArgs args)
        {
            base.OnLoad(args);

            // Register the media script as a script block on the page
            //
            ScriptManager.RegisterClientScriptBlock(
                this.Page, typeof(RenmeToAdditionalPageHeadControlPageBase), "CallMediaScript", RenmeToAdditionalPageHeadControlPageBase.GetCallMediaScript(), true);

            // The mode is taken from the query string only on the first request. On postbacks the
            // value kept in view state is used, so the URL cannot switch the mode in the middle of
            // an edit.
            if (!Page.IsPostBack)
            {
                this.UIMode = PageUIModeFromString(Request.QueryString["mode"]);
            }

            // The license is checked on every request, postbacks included. An invalid license
            // forces Display mode and hides the property sheet, and on a postback this also
            // overwrites the mode kept in view state.
            this._license = LicenseManagement.GetCachedLicense();

            if (!LicenseManagement.IsLicenseValid(this._license))
            {
                this.UIMode = PageUIMode.Display;
                this.invalidLicenseLiteral.Text = GeneralUtilities.GetResourceString("License_GenericInvalid");
                this.propertySheetPlaceHolder.Visible = false;
            }

            // Configure the preview button
            this.linkPreview.Visible = !SettingsUtilities.GetIsPreviewDisabled();

            if (!Page.IsPostBack)
            {
                // The list is looked up only on the first request; Save and Delete look it up
                // again when they need it.
                SPList ribbonItemsList = SettingsUtilities.GetRenmeToHelpProviderList(this.Site);

                // Get the list and ID passed in so we know what item is being edited (an object can be derived w/ this information)
                //
                SPListItem currentItem = null;
                string id = Request.QueryString["id"];
                if (!string.IsNullOrEmpty(id))
                {
                    try
                    {
                        // A non-numeric id is rethrown as a FormatException with a plain message,
                        // so a bad query string stops the page instead of silently falling back to
                        // Add.
                        this.ListItemId = int.Parse(id, CultureInfo.InvariantCulture);
                    }
                    catch (FormatException fe)
                    {
                        throw new FormatException("The provided list item ID is invalid.", fe);
                    }

                    try
                    {
                        // GetItemById throws ArgumentException for an id that is not in the list,
                        // and that error is rethrown as InvalidOperationException.
                        currentItem = ribbonItemsList.GetItemById(ListItemId);
                    }
                    catch (ArgumentException ae)
                    {
                        throw new InvalidOperationException("The list item was not found in the help items list.", ae);
                    }
                }

                // An id with no mode, or with mode "add", both parse to Add. Such a request opens
                // the existing item read-only instead of adding a new one: for example, "?id=7"
                // shows item 7 in Display mode.
                if (this.ListItemId > 0 && this.UIMode == PageUIMode.Add)
                {
                    this.UIMode = PageUIMode.Display;
                }

                // Builds the resource key from the mode and the hub level. For example, Edit on a
                // web application hub gives "ManageRenmeToHelpItem_ScopeEditingMsg_Edit_WebApp".
                string editingScopeLabelKey = string.Format("ManageRenmeToHelpItem_ScopeEditingMsg_{0}_", this.UIMode.ToString());
                // The farm hub test comes before the web application hub test, so a site that
                // passes both gets the Farm message.
                if (SettingsUtilities.IsRenmeToHelpProviderFarmHubSite(this.Site))
                {
                    editingScopeLabelKey += "Farm";
                }
                else if (SettingsUtilities.IsRenmeToHelpProviderWebAppHubSite(this.Site))
                {
                    editingScopeLabelKey += "WebApp";
                }
                else
                {
                    editingScopeLabelKey += "Local";
                }

                this.editingScopeLabel.Text = GeneralUtilities.GetResourceString(editingScopeLabelKey);

                // The order matters. LoadGroups must fill DefaultGroups and PopulateLocales must
                // add the locale items before anything calls PopulateGroups, which reads both. The
                // check box lists must be filled before the scope, selector and permission values
                // of the item can tick their entries.
                LoadGroups(ribbonItemsList);
                PopulateLocales();
                this.PopulateScopeCheckBoxes();
                this.PopulateSelectorCheckBoxes();
                this.PopulatePermissionsCheckBoxes();
                this.PopulateIcons();

                // If we are editing or displaying populate all of the fields
                //
                if (this.UIMode == PageUIMode.Display || this.UIMode == PageUIMode.Edit)
                {
                    // Edit and Display both need a loaded item, so a missing or unknown id in
                    // those modes stops the page.
                    if (this.ListItemId <= 0 || currentItem == null)
                    {
                        throw new InvalidOperationException("The list item was not found.");
                    }

                    // Only the XML is cached here. The title, link and other per-locale controls
                    // are filled at the end of OnLoad, by SetFieldsFromXml for the neutral locale.
                    if (currentItem[currentItem.Fields.GetFieldByInternalName("RenmeToXml").Id] != null)
                    {
                        RenmeToXml = currentItem[currentItem.Fields.GetFieldByInternalName("RenmeToXml").Id].ToString();
                    }

                    if (currentItem[currentItem.Fields.GetFieldByInternalName("RenmeToScope").Id] != null)
                    {
                        // Each stored scope is handled in one of three ways. The
                        // "RegularExpression" marker, compared case-insensitively, loads the
                        // expression from the item metadata. Any other value is offered to the
                        // five scope lists. Values that match no list item are collected, sorted
                        // and joined with commas into the custom text box. For example, values
                        // "A", "zeta" and "beta", where only "A" is a list key, tick "A" and show
                        // "beta,zeta".
                        SPFieldMultiChoiceValue scopesFieldValue = new SPFieldMultiChoiceValue(currentItem[currentItem.Fields.GetFieldByInternalName("RenmeToScope").Id].ToString());
                        var customScopesList = new List<string>();

                        for (int i = 0; i < scopesFieldValue.Count; i++)
                        {
                            if (scopesFieldValue[i].ToLowerInvariant() == "RegularExpression".ToLowerInvariant())
                            {
                                this.regexScopeTextBox.Text = RibbonItem.GetMetadataValue(currentItem, "RegularExpression");
                            }
                            else
                            {
                                bool wasMatch = false;

                                // The |= operator tries every group even after a match, so a key
                                // that appears in several lists is ticked in each of them.
                                wasMatch |= this.SetScopeCheckBoxes("Lists", scopesFieldValue[i]);
                                wasMatch |= this.SetScopeCheckBoxes("Libraries", scopesFieldValue[i]);
                                wasMatch |= this.SetScopeCheckBoxes("Pages", scopesFieldValue[i]);
                                wasMatch |= this.SetScopeCheckBoxes("Settings", scopesFieldValue[i]);
                                wasMatch |= this.SetScopeCheckBoxes("Other", scopesFieldValue[i]);

                                if (!wasMatch)
                                {
                                    customScopesList.Add(scopesFieldValue[i].Trim());
                                }
                            }
                        }

                        if (customScopesList.Count > 0)
                        {
                            customScopesList.Sort();
                            this.customScopeTextBox.Text = string.Join(",", customScopesList.ToArray());
                        }
                    }

                    // The selector column is optional. Lists without it skip this block, and Save
                    // skips writing that column in the same case.
                    if (currentItem.Fields.ContainsFieldWithStaticName("RenmeToSelector") && currentItem[currentItem.Fields.GetFieldByInternalName("RenmeToSelector").Id] != null)
                    {
                        SPFieldMultiChoiceValue selectorsFieldValue = new SPFieldMultiChoiceValue(currentItem[currentItem.Fields.GetFieldByInternalName("RenmeToSelector").Id].ToString());
                        var customSelectorsList = new List<string>();

                        for (int i = 0; i < selectorsFieldValue.Count; i++)
                        {
                            // Each selector is trimmed and passed through FixInvalidSelector
                            // before any comparison. The returned value is what gets matched
                            // against the lists and what appears in the custom text.
                            string possiblyFixedSelector = InlineHelpItem.FixInvalidSelector(selectorsFieldValue[i].Trim());

                            // The "RegularExpressionInlineHelp" marker plays the same role for
                            // selectors that "RegularExpression" plays for scopes; its expression
                            // comes from the item metadata.
                            if (possiblyFixedSelector.ToLowerInvariant() == "RegularExpressionInlineHelp".ToLowerInvariant())
                            {
                                this.regexInlineHelpScopeTextBox.Text = RibbonItem.GetMetadataValue(currentItem, "RegularExpressionInlineHelp");
                            }
                            else
                            {
                                bool wasMatch = false;

                                wasMatch |= this.SetSelectorCheckBoxes("Lists", possiblyFixedSelector);
                                wasMatch |= this.SetSelectorCheckBoxes("Libraries", possiblyFixedSelector);
                                wasMatch |= this.SetSelectorCheckBoxes("Pages", possiblyFixedSelector);
                                wasMatch |= this.SetSelectorCheckBoxes("ListSettings", possiblyFixedSelector);
                                wasMatch |= this.SetSelectorCheckBoxes("LibrarySettings", possiblyFixedSelector);
                                wasMatch |= this.SetSelectorCheckBoxes("SiteSettings", possiblyFixedSelector);
                                wasMatch |= this.SetSelectorCheckBoxes("Other", possiblyFixedSelector);

                                if (!wasMatch)
                                {
                                    customSelectorsList.Add(possiblyFixedSelector);
                                }
                            }
                        }

                        if (customSelectorsList.Count > 0)
                        {
                            customSelectorsList.Sort();
                            this.customSelectorTextBox.Text = string.Join(",", customSelectorsList.ToArray());
                        }
                    }

                    if (currentItem[currentItem.Fields.GetFieldByInternalName("RenmeToSize").Id] != null)
                    {
                        // The stored size text has to equal one of the drop-down values for it to
                        // be selected.
                        this.sizeDropDownList.SelectedValue = currentItem[currentItem.Fields.GetFieldByInternalName("RenmeToSize").Id].ToString();
                    }

                    int sequenceValue = 0;
                    // A sequence is shown only when it parses as a positive integer. Save writes 0
                    // for a blank box, so a blank sequence comes back blank: blank is saved as
                    // "0", and "0" is shown as blank.
                    if (int.TryParse(RibbonItem.GetMetadataValue(currentItem, "Sequence"), out sequenceValue) && sequenceValue > 0)
                    {
                        this.sequenceTextBox.Text = sequenceValue.ToString();
                    }

                    if (currentItem[currentItem.Fields.GetFieldByInternalName("RenmeToIcon").Id] != null)
                    {
                        // The stored URL is compared case-insensitively with the drop-down values.
                        // A match selects that icon; otherwise the URL goes into the text box and
                        // the drop-down stays on "<custom>". Because the drop-down values embed
                        // the current site's full URL, an icon URL saved under a different site
                        // URL shows as custom.
                        string url = new SPFieldUrlValue(currentItem[currentItem.Fields.GetFieldByInternalName("RenmeToIcon").Id].ToString()).Url;
                        ListItem item = this.iconUrlDropDownList.Items.Cast<ListItem>().FirstOrDefault(i => i.Value.ToLower() == url.ToLower());
                        if (item != null)
                        {
                            item.Selected = true;
                        }
                        else
                        {
                            this.iconUrlTextBox.Text = url;
                        }
                    }

                    int autoShowOnViewValue = 0;
                    // TryParse sets the value to 0 when it fails, so an item with no valid setting
                    // shows 0 in the box.
                    if (int.TryParse(RibbonItem.GetMetadataValue(currentItem, "AutoShowOnView"), out autoShowOnViewValue))
                    {
                        this.autoShowOnLoadTextBox.Text = autoShowOnViewValue.ToString();
                    }
                    else
                    {
                        this.autoShowOnLoadTextBox.Text = autoShowOnViewValue.ToString();
                    }

                    var autoShowAfterValue = DateTime.MinValue;
                    var autoShowAfterStr = RibbonItem.GetMetadataValue(currentItem, "AutoShowOnViewAfter");
                    // The date is read with the server's current culture, and Save writes it with
                    // SelectedDate.ToString() under that same culture. Empty or unparsable text
                    // leaves the picker empty.
                    if (!string.IsNullOrEmpty(autoShowAfterStr) && DateTime.TryParse(autoShowAfterStr, out autoShowAfterValue))
                    {
                        this.autoShowAfterDateTime.SelectedDate = autoShowAfterValue;
                    }

                    // This runs after PopulatePermissionsCheckBoxes, because it selects and
                    // enables items that must already be in the lists.
                    InitializePermissionsCheckBoxes(currentItem);

                    if (this.UIMode == PageUIMode.Display)
                    {
                        // Display mode locks every input, hides the okay, save-as-new and delete
                        // buttons, and renames cancel to the SharePoint "Close" text in the
                        // default locale. The locale drop-down stays usable so other languages can
                        // still be viewed.
                        this.DisableEditing();
                        okayButton1.Visible = false;
                        okayButton2.Visible = false;
                        saveAsNewButton1.Visible = false;
                        saveAsNewButton2.Visible = false;
                        deleteButton1.Visible = false;
                        deleteButton2.Visible = false;
                        cancelButton1.Text = SPUtility.GetLocalizedString("$Resources:Close", "SP.Res", (uint)GeneralUtilities.GetDefaultLocale());
                        cancelButton2.Text = SPUtility.GetLocalizedString("$Resources:Close", "SP.Res", (uint)GeneralUtilities.GetDefaultLocale());
                    }
                }
                else if (this.UIMode == PageUIMode.Add)
                {
                    // Add mode has no XML yet. This fills the group controls for the selected
                    // (neutral) locale and hides the buttons that need an existing item.
                    PopulateGroups(null);

                    saveAsNewButton1.Visible = false;
                    saveAsNewButton2.Visible = false;
                    deleteButton1.Visible = false;
                    deleteButton2.Visible = false;
                }

                // Every mode opens on the language-neutral entry (locale 0). In Add mode
                // RenmeToXml is empty, so this only clears the fields.
                SetFieldsFromXml(0);
            }
        }

        /// <summary>
        /// Set the scope check boxes according to the values in the ribbon definitions
        /// </summary>
        /// <param name="group">
        /// The group information controlling what checkboxes will be affected.
        /// </param>
        /// <param name="scopeValue">
        /// The scope value controlling what checkboxes will be affected.
        /// </param>
        /// <returns>
        /// True if the group and link match, false if not.
        /// </returns>
        private bool SetScopeCheckBoxes(string group, string scopeValue)
        {
            // Maps a group name to its scope check box list; any other name returns false. Every
            // item whose value equals the scope, compared case-insensitively, is ticked. Items are
            // never unticked here, and the result is true when at least one item matched.
            CheckBoxList checkBoxList = null;
            if (group == "Lists")
            {
                checkBoxList = this.scopeListsCheckBoxList;
            }

            if (group == "Libraries")
            {
                checkBoxList = this.scopeLibrariesCheckBoxList;
            }

            if (group == "Pages")
            {
                checkBoxList = this.scopePagesCheckBoxList;
            }

            if (group == "Settings")
            {
                checkBoxList = this.scopeSettingsCheckBoxList;
            }

            if (group == "Other")
            {
                checkBoxList = this.scopeOtherCheckBoxList;
            }

            if (checkBoxList == null)
            {
                return false;
            }

            bool found = false;
            foreach (ListItem item in checkBoxList.Items)
            {
                if (item.Value.ToLower() == scopeValue.ToLower())
                {
                    item.Selected = true;
                    found = true;
                }
            }

            return found;
        }

        /// <summary>
        /// Set the selector check boxes according to the values in the ribbon definitions
        /// </summary>
        /// <param name="group">
        /// The group information controlling what checkboxes will be affected.
        /// </param>
        /// <param name="selectorValue">
        /// The selector value controlling what checkboxes will be affected.
        /// </param>
        /// <returns>
        /// True if the group and link match, false if not.
        /// </returns>
        private bool SetSelectorCheckBoxes(string group, string selectorValue)
        {
            // Works like SetScopeCheckBoxes but over the seven selector lists, whose group names
            // differ from the scope ones ("ListSettings", "LibrarySettings" and "SiteSettings"
            // instead of "Settings").
            CheckBoxList checkBoxList = null;
            if (group == "Lists")
            {
                checkBoxList = this.selectorListsCheckBoxList;
            }

            if (group == "Libraries")
            {
                checkBoxList = this.selectorLibrariesCheckBoxList;
            }

            if (group == "Pages")
            {
                checkBoxList = this.selectorPagesCheckBoxList;
            }

            if (group == "ListSettings")
            {
                checkBoxList = this.selectorListSettingsCheckBoxList;
            }

            if (group == "LibrarySettings")
            {
                checkBoxList = this.selectorLibrarySettingsCheckBoxList;
            }

            if (group == "SiteSettings")
            {
                checkBoxList = this.selectorSiteSettingsCheckBoxList;
            }

            if (group == "Other")
            {
                checkBoxList = this.selectorOtherCheckBoxList;
            }

            if (checkBoxList == null)
            {
                return false;
            }

            bool found = false;
            foreach (ListItem item in checkBoxList.Items)
            {
                if (item.Value.ToLower() == selectorValue.ToLower())
                {
                    item.Selected = true;
                    found = true;
                }
            }

            return found;
        }

        /// <summary>
        /// Populate the scope check box lists
        /// </summary>
        private void PopulateScopeCheckBoxes()
        {
            // The variable is reassigned on each pass, because every name in the array matches one
            // of the branches. A list is filled only while it is empty, so calling this again does
            // not add duplicates.
            CheckBoxList checkBoxList = null;
            foreach (string group in new string[] { "Lists", "Libraries", "Pages", "Settings", "Other" })
            {
                if (group == "Lists")
                {
                    checkBoxList = this.scopeListsCheckBoxList;
                }

                if (group == "Libraries")
                {
                    checkBoxList = this.scopeLibrariesCheckBoxList;
                }

                if (group == "Pages")
                {
                    checkBoxList = this.scopePagesCheckBoxList;
                }

                if (group == "Settings")
                {
                    checkBoxList = this.scopeSettingsCheckBoxList;
                }

                if (group == "Other")
                {
                    checkBoxList = this.scopeOtherCheckBoxList;
                }

                if (checkBoxList.Items.Count == 0)
                {
                    // The standard scopes for the default locale are filtered by group name,
                    // compared case-insensitively. Each scope becomes an item whose text is its
                    // label and whose value and tooltip are its key; the key is what
                    // SetScopeCheckBoxes matches and what Save stores.
                    var standardScopes = RibbonItem.GetStandardScopes(GeneralUtilities.GetDefaultLocale());

                    foreach (RibbonItem.ScopeInfo scope in standardScopes.Where(s => s.Group.ToLowerInvariant() == group.ToLowerInvariant()))
                    {
                        var item = new ListItem(scope.Label, scope.Key);
                        item.Attributes.Add("title", scope.Key);
                        checkBoxList.Items.Add(item);
                    }
                }
            }
        }

        /// <summary>
        /// Populate the selector check box lists
        /// </summary>
        private void PopulateSelectorCheckBoxes()
        {
            // Same pattern as PopulateScopeCheckBoxes over the seven selector groups. Each list is
            // filled from GetStandardSelectors only while it is empty.
            CheckBoxList checkBoxList = null;
            foreach (string group in new string[] { "Lists", "Libraries", "Pages", "ListSettings", "LibrarySettings", "SiteSettings", "Other" })
            {
                if (group == "Lists")
                {
                    checkBoxList = this.selectorListsCheckBoxList;
                }

                if (group == "Libraries")
                {
                    checkBoxList = this.selectorLibrariesCheckBoxList;
                }

                if (group == "Pages")
                {
                    checkBoxList = this.selectorPagesCheckBoxList;
                }

                if (group == "ListSettings")
                {
                    checkBoxList = this.selectorListSettingsCheckBoxList;
                }

                if (group == "LibrarySettings")
                {
                    checkBoxList = this.selectorLibrarySettingsCheckBoxList;
                }

                if (group == "SiteSettings")
                {
                    checkBoxList = this.selectorSiteSettingsCheckBoxList;
                }

                if (group == "Other")
                {
                    checkBoxList = this.selectorOtherCheckBoxList;
                }

                if (checkBoxList.Items.Count == 0)
                {
                    // Each selector becomes an item with its label as text and its key as both the
                    // value and the tooltip; the key is what is matched and stored.
                    var standardSelectors = RibbonItem.GetStandardSelectors(GeneralUtilities.GetDefaultLocale());

                    foreach (RibbonItem.SelectorInfo selector in standardSelectors.Where(s => s.Group.ToLowerInvariant() == group.ToLowerInvariant()))
                    {
                        var item = new ListItem(selector.Label, selector.Key);
                        item.Attributes.Add("title", selector.Key);
                        checkBoxList.Items.Add(item);
                    }
                }
            }
        }

        /// <summary>
        /// Populate the permissions check box lists
        /// </summary>
        private void PopulatePermissionsCheckBoxes()
        {
            // All three permission lists are sorted by key. Each item shows the permission's value
            // as text, its key as value, and a tooltip taken from the description map when that
            // map has the key (otherwise the value). Every item starts ticked, so a new item
            // defaults to all permissions, which Save stores as the three "Any" values.
            int defaultLocale = GeneralUtilities.GetDefaultLocale();

            var permissionDescriptions = RibbonItem.GetStandardPermissionDescriptions(defaultLocale);

            if (this.listPermissionsCheckBoxList.Items.Count == 0)
            {
                foreach (KeyValuePair<string, string> pair in from p in RibbonItem.GetStandardListPermissions(defaultLocale) orderby p.Key select p)
                {
                    string description = pair.Value;
                    if (permissionDescriptions.ContainsKey(pair.Key))
                    {
                        description = permissionDescriptions[pair.Key];
                    }

                    var item = new ListItem(pair.Value, pair.Key);
                    item.Selected = true;
                    item.Attributes.Add("title", description);
                    this.listPermissionsCheckBoxList.Items.Add(item);
                }
            }

            if (this.personalPermissionsCheckBoxList.Items.Count == 0)
            {
                foreach (KeyValuePair<string, string> pair in from p in RibbonItem.GetStandardPersonalPermissions(defaultLocale) orderby p.Key select p)
                {
                    string description = pair.Value;
                    if (permissionDescriptions.ContainsKey(pair.Key))
                    {
                        description = permissionDescriptions[pair.Key];
                    }

                    var item = new ListItem(pair.Value, pair.Key);
                    item.Selected = true;
                    item.Attributes.Add("title", description);
                    this.personalPermissionsCheckBoxList.Items.Add(item);
                }
            }

            if (this.siteSettingsPermissionsCheckBoxList.Items.Count == 0)
            {
                foreach (KeyValuePair<string, string> pair in from p in RibbonItem.GetStandardSiteSettingsPermissions(defaultLocale) orderby p.Key select p)
                {
                    string description = pair.Value;
                    if (permissionDescriptions.ContainsKey(pair.Key))
                    {
                        description = permissionDescriptions[pair.Key];
                    }

                    var item = new ListItem(pair.Value, pair.Key);
                    item.Selected = true;
                    item.Attributes.Add("title", description);
                    this.siteSettingsPermissionsCheckBoxList.Items.Add(item);
                }
            }
        }

        /// <summary>
        /// Populate the icons
        /// </summary>
        private void PopulateIcons()
        {
            // A filled drop-down is left alone, so the icon list is built only once.
            if (this.iconUrlDropDownList.Items.Count > 0)
            {
                return;
            }

            // The empty value of "<custom>" is how Save and OnLoad tell a typed URL apart from a
            // listed icon.
            this.iconUrlDropDownList.Items.Add(new ListItem("<custom>", string.Empty));

            // The icon folder is read from the server file system under the SharePoint setup path,
            // with the application pool identity that elevated privileges provide.
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                var directoryInfo = new DirectoryInfo(GeneralUtilities.GetGenericSetupPath(@"TEMPLATE\Images\ZentaRel.RenmeTo\RibbonIcons"));
                // Sorting prefixes the name with "1_" when it contains "16x16", "2_" when it
                // contains "32x32" and "3_" otherwise, then orders by that key. For example,
                // "a_32x32.png", "b_16x16.png" and "c.png" sort as b_16x16, a_32x32, c.
                foreach (FileInfo fileInfo in from f in directoryInfo.GetFiles() orderby f.Name.Contains("16x16") ? "1_" + f.Name : f.Name.Contains("32x32") ? "2_" + f.Name : "3_" + f.Name select f)
                {
                    var absoluteUrl = string.Format("{0}images/ZentaRel.RenmeTo/RibbonIcons/{1}", GeneralUtilities.GetLayoutsFolder(), fileInfo.Name);

                    // Combine with the full URL of the site
                    absoluteUrl = SPUrlUtility.CombineUrl(Site.MakeFullUrl(Site.ServerRelativeUrl), absoluteUrl);

                    this.iconUrlDropDownList.Items.Add(new ListItem(fileInfo.Name, absoluteUrl));
                }
            });
        }

        /// <summary>
        /// Method controlling initialization of the permissions checkboxes
        /// </summary>
        /// <param name="itemById">SPListItem associated with the ribbon item to echo the permissions from</param>
        private void InitializePermissionsCheckBoxes(SPListItem itemById)
        {
            // The check box lists must already be filled. A null permissions column means no
            // permission check, so all three kinds are shown as always show with their lists
            // disabled.
            if (itemById[itemById.Fields.GetFieldByInternalName("RenmeToPermissions").Id] == null)
            {
                // When the ribbon item was last updated, the value was null -- so it can stay that way (no permission checking)
                listPermissionsAlwaysShowCheckBox.Checked = true;
                listPermissionsCheckBoxList.Enabled = false;
                personalPermissionsAlwaysShowCheckBox.Checked = true;
                personalPermissionsCheckBoxList.Enabled = false;
                siteSettingsPermissionsAlwaysShowCheckBox.Checked = true;
                siteSettingsPermissionsCheckBoxList.Enabled = false;
                return;
            }

            // The stored values are parsed as a multi-choice value. Every box and every item is
            // cleared first, so that only the stored values end up ticked.
            SPFieldMultiChoiceValue permissionFieldValue = new SPFieldMultiChoiceValue(itemById[itemById.Fields.GetFieldByInternalName("RenmeToPermissions").Id].ToString());

            listPermissionsAlwaysShowCheckBox.Checked = false;
            personalPermissionsAlwaysShowCheckBox.Checked = false;
            siteSettingsPermissionsAlwaysShowCheckBox.Checked = false;

            bool listsAndSiteSettings = false;

            foreach (ListItem permissionItem in listPermissionsCheckBoxList.Items)
            {
                permissionItem.Selected = false;
            }

            foreach (ListItem permissionItem in personalPermissionsCheckBoxList.Items)
            {
                permissionItem.Selected = false;
            }

            foreach (ListItem permissionItem in siteSettingsPermissionsCheckBoxList.Items)
            {
                permissionItem.Selected = false;
            }

            // Iterate through all permissions listed on *this* ribbon menu item -- the special "Any" permissions
            // turn on the matching always show check box
            //
            for (int i = 0; i < permissionFieldValue.Count; i++)
            {
                if (permissionFieldValue[i] == "AnyListPermission")
                {
                    listPermissionsAlwaysShowCheckBox.Checked = true;
                }
                else if (permissionFieldValue[i] == "AnyListSettingPermission")
                {
                    listsAndSiteSettings = true;
                }
                else if (permissionFieldValue[i] == "AnyPersonalPermission")
                {
                    personalPermissionsAlwaysShowCheckBox.Checked = true;
                }
                else if (permissionFieldValue[i] == "AnySiteSettingPermission")
                {
                    siteSettingsPermissionsAlwaysShowCheckBox.Checked = true;
                }

                foreach (ListItem permissionItem in listPermissionsCheckBoxList.Items)
                {
                    if (permissionItem.Value.ToLower() == permissionFieldValue[i].ToLower())
                    {
                        permissionItem.Selected = true;
                        listPermissionsCheckBoxList.Enabled = true;
                    }
                }

                foreach (ListItem permissionItem in personalPermissionsCheckBoxList.Items)
                {
                    if (permissionItem.Value.ToLower() == permissionFieldValue[i].ToLower())
                    {
                        permissionItem.Selected = true;
                        personalPermissionsCheckBoxList.Enabled = true;
                    }
                }

                foreach (ListItem permissionItem in siteSettingsPermissionsCheckBoxList.Items)
                {
                    if (permissionItem.Value.ToLower() == permissionFieldValue[i].ToLower())
                    {
                        permissionItem.Selected = true;
                        siteSettingsPermissionsCheckBoxList.Enabled = true;
                    }
                }
            }

            if (listPermissionsAlwaysShowCheckBox.Checked)
            {
                // Personal always show is switched on here only when AnyListPermission,
                // AnyListSettingPermission and AnySiteSettingPermission were all stored.
                if (listsAndSiteSettings && siteSettingsPermissionsAlwaysShowCheckBox.Checked)
                {
                    // The list, list settings and site settings "Any" permissions together also imply the personal ones
                    //
                    personalPermissionsAlwaysShowCheckBox.Checked = true;
                }
            }

            //
            // We determine whether all of the permissions are currently checked, if they are then the "<Always Show>" check box is 
            // checked as well.
            //

            bool alwaysListPermission = listPermissionsAlwaysShowCheckBox.Checked || listPermissionsCheckBoxList.Items.Cast<ListItem>().All(permItem => permItem.Selected);
            // A kind counts as always show when its "Any" value was stored or every item of its
            // list is ticked. All() returns true for an empty list, so a kind with no items also
            // counts. For example, stored values X and Y on a list holding exactly X and Y tick
            // always show and disable that list.
            listPermissionsAlwaysShowCheckBox.Checked = alwaysListPermission;
            listPermissionsCheckBoxList.Enabled = !alwaysListPermission;

            bool alwaysPersonalPermission = personalPermissionsAlwaysShowCheckBox.Checked || personalPermissionsCheckBoxList.Items.Cast<ListItem>().All(permItem => permItem.Selected);
            personalPermissionsAlwaysShowCheckBox.Checked = alwaysPersonalPermission;
            personalPermissionsCheckBoxList.Enabled = !alwaysPersonalPermission;

            bool alwaysShowSiteSettingsList = siteSettingsPermissionsAlwaysShowCheckBox.Checked || siteSettingsPermissionsCheckBoxList.Items.Cast<ListItem>().All(permItem => permItem.Selected);
            siteSettingsPermissionsAlwaysShowCheckBox.Checked = alwaysShowSiteSettingsList;
            siteSettingsPermissionsCheckBoxList.Enabled = !alwaysShowSiteSettingsList;

            // When we always show, we select all of the permissions in the list.
            if (alwaysListPermission)
            {
                foreach (ListItem permissionItem in listPermissionsCheckBoxList.Items)
                {
                    permissionItem.Selected = true;
                }
            }

            if (alwaysPersonalPermission)
            {
                foreach (ListItem permissionItem in personalPermissionsCheckBoxList.Items)
                {
                    permissionItem.Selected = true;
                }
            }

            if (alwaysShowSiteSettingsList)
            {
                foreach (ListItem permissionItem in siteSettingsPermissionsCheckBoxList.Items)
                {
                    permissionItem.Selected = true;
                }
            }
        }

        /// <summary>
        /// Method used to populate the locale list from the installed languages/installed sub-languages
        /// </summary>
        private void PopulateLocales()
        {
            // The neutral entry, with value "0", comes first and is selected. This runs only on
            // the first request; the items persist in view state after that.
            this.localeDropDownList.Items.Add(new ListItem(GeneralUtilities.GetResourceString("Locale_DefaultLabel"), "0") { Selected = true });
            foreach (SPLanguage language in GeneralUtilities.GetGlobalInstalledLanguages())
            {
                // The text shows the language name with its locale id, for example "English
                // (1033)", and the value is the id in invariant form.
                this.localeDropDownList.Items.Add(new ListItem(language.DisplayName + " (" + language.LCID + ")", language.LCID.ToString(CultureInfo.InvariantCulture)));
            }
        }

        /// <summary>
        /// Method used to load the groups for each language where at least one help item exists
        /// </summary>
        /// <param name="ribbonItemsList">
        /// The ribbonItemsList to iterate through.
        /// </param>
        private void LoadGroups(SPList ribbonItemsList)
        {
            // Every item's XML is parsed and each Item adds its Group under its locale, keyed 0
            // when Locale is absent or empty. A missing Group reads as an empty string and is kept
            // as one group name. A Locale that is not a number makes int.Parse throw. For example,
            // one item with a neutral "Lists" entry and a 1033 entry with "Lists", plus another
            // with a 1033 "Pages" entry, give {0: [Lists], 1033: [Lists, Pages]}.
            var defaultGroups = new Dictionary<int, List<string>>();

            // Reading Items loads every list item, so the cost of the first request grows with the
            // number of help items.
            foreach (SPListItem ribbonItem in ribbonItemsList.Items)
            {
                if (ribbonItem[ribbonItemsList.Fields.GetFieldByInternalName("RenmeToXml").Id] != null)
                {
                    // A null XmlResolver stops the XML parser from fetching any external resource
                    // named in the stored XML.
                    var ribbonXml = new XmlDocument { XmlResolver = null };
                    ribbonXml.LoadXml(ribbonItem[ribbonItemsList.Fields.GetFieldByInternalName("RenmeToXml").Id].ToString());
                    var itemNodes = ribbonXml.SelectNodes("//Item");

                    if (itemNodes != null && itemNodes.Count != 0)
                    {
                        foreach (XmlElement element in itemNodes)
                        {
                            var group = element.GetAttribute("Group");
                            var languageTag = 0;

                            if (!string.IsNullOrEmpty(element.GetAttribute("Locale")))
                            {
                                languageTag = int.Parse(element.GetAttribute("Locale"));
                            }

                            if (!defaultGroups.ContainsKey(languageTag))
                            {
                                defaultGroups.Add(languageTag, new List<string>());
                            }

                            if (!defaultGroups[languageTag].Contains(group))
                            {
                                defaultGroups[languageTag].Add(group);
                            }
                        }
                    }
                }
            }

            // The whole dictionary is assigned so that it goes into view state; PopulateGroups
            // reads it on later locale changes.
            this.DefaultGroups = defaultGroups;
        }

        /// <summary>
        /// Method used to change groups and clear them out
        /// </summary>
        /// <param name="selectedGroup">
        /// The group to select.
        /// </param>
        public void PopulateGroups(string selectedGroup)
        {
            // The locale comes from the drop-down's selected item, so PopulateLocales must have
            // run first. When SetFieldsFromXml calls this after a locale change, the drop-down
            // already holds the new locale.
            this.existingGroupDropDownList.Items.Clear();
            this.newGroupTextBox.Text = "";

            int localeValue = 0;
            if (!string.IsNullOrEmpty(this.localeDropDownList.SelectedItem.Value))
            {
                localeValue = int.Parse(this.localeDropDownList.SelectedItem.Value);
            }

            // With no known groups for the locale, only a disabled "<new>" item is shown and the
            // group goes into the text box. SetXmlFromFields then takes the text box value,
            // because the drop-down is disabled.
            if (!DefaultGroups.ContainsKey(localeValue))
            {
                this.existingGroupDropDownList.Items.Insert(0, new ListItem("<new>", string.Empty));
                this.existingGroupDropDownList.Enabled = false;
                this.newGroupTextBox.Text = selectedGroup;
            }
            else
            {
                bool found = false;

                // Names are listed in sorted order, and the one equal to selectedGroup (a
                // case-sensitive test) is selected. An unmatched name goes into the new group text
                // box. For example, groups [Pages, Lists] with "Docs" selected show "<new>",
                // Lists, Pages, with "Docs" in the text box.
                foreach (string group in from g in DefaultGroups[localeValue] orderby g select g)
                {
                    this.existingGroupDropDownList.Items.Add(new ListItem(group, group) { Selected = group == selectedGroup });
                    if (group == selectedGroup)
                    {
                        found = true;
                    }
                }

                if (!found)
                {
                    this.newGroupTextBox.Text = selectedGroup;
                }

                if (this.existingGroupDropDownList.Items.Count > 0)
                {
                    // The Display test keeps the drop-down disabled, because DisableEditing runs
                    // before SetFieldsFromXml calls this method in Display mode.
                    if (this.UIMode != PageUIMode.Display)
                    {
                        this.existingGroupDropDownList.Enabled = true;
                    }

                    // "<new>" is inserted at the top after the loop, so a matched group stays the
                    // selected item.
                    this.existingGroupDropDownList.Items.Insert(0, new ListItem("<new>", string.Empty));
                }
            }
        }

        /// <summary>
        /// Method used to update the cached XML from the control values on the page
        /// </summary>
        private void SetXmlFromFields()
        {
            // The locale comes from the hidden field, which is the locale shown when these values
            // were typed, and not the drop-down's new choice.
            var localeValue = 0;
            if (!string.IsNullOrEmpty(this.localeHiddenField.Value))
            {
                localeValue = int.Parse(this.localeHiddenField.Value);
            }

            var xmlDoc = new XmlDocument { XmlResolver = null };
            // With no cached XML, a new document with an empty Items root is started.
            if (string.IsNullOrEmpty(RenmeToXml))
            {
                xmlDoc.AppendChild(xmlDoc.CreateElement("Items"));
            }
            else
            {
                xmlDoc.LoadXml(RenmeToXml);
            }

            XmlElement currentLocaleValue;
            // The neutral locale is stored with an empty Locale attribute, so locale 0 looks up
            // Locale='' instead of Locale='0'.
            if (localeValue > 0)
            {
                currentLocaleValue = xmlDoc.SelectSingleNode(string.Format("//Item[@Locale='{0}']", localeValue)) as XmlElement;
            }
            else
            {
                currentLocaleValue = xmlDoc.SelectSingleNode("//Item[@Locale='']") as XmlElement;
            }

            // A missing entry is created and appended under the root, with the same Locale
            // convention: empty for 0, the invariant id otherwise.
            if (currentLocaleValue == null)
            {
                currentLocaleValue = xmlDoc.CreateElement("Item");
                if (xmlDoc.DocumentElement != null)
                {
                    xmlDoc.DocumentElement.AppendChild(currentLocaleValue);
                }

                if (localeValue == 0)
                {
                    currentLocaleValue.SetAttribute("Locale", string.Empty);
                }
                else
                {
                    currentLocaleValue.SetAttribute("Locale", localeValue.ToString(CultureInfo.InvariantCulture));
                }
            }

            // Blank title and link together remove the entry, which also drops one just created.
            // Clearing both fields therefore deletes that locale, and an Add with nothing typed
            // leaves an empty Items root, which Save then rejects.
            if (string.IsNullOrEmpty(this.titleTextBox.Text.Trim()) && string.IsNullOrEmpty(this.linkTextBox.Text.Trim()))
            {
                if (xmlDoc.DocumentElement != null)
                {
                    xmlDoc.DocumentElement.RemoveChild(currentLocaleValue);
                }
            }
            else
            {
                // Title and link are trimmed, and the link passes through Sanitize before storage;
                // the description is stored untrimmed. ShowInNewWindow is written as "True" or
                // "False", which bool.Parse in SetFieldsFromXml reads back.
                currentLocaleValue.SetAttribute("Title", this.titleTextBox.Text.Trim());

                var sanitizedLink = GeneralUtilities.Sanitize(this.linkTextBox.Text.Trim());

                currentLocaleValue.SetAttribute("Link", sanitizedLink);
                currentLocaleValue.SetAttribute("Description", this.descriptionTextBox.Text);
                currentLocaleValue.SetAttribute("ShowInNewWindow", this.newWindowCheckBox.Checked.ToString());
                currentLocaleValue.SetAttribute("Viewer", this.viewerDropDownList.SelectedValue);

                // The group is taken in this order: an enabled drop-down with a real group, then
                // the new group text box, then an empty string.
                if (this.existingGroupDropDownList.Enabled && this.existingGroupDropDownList.SelectedValue != string.Empty)
                {
                    currentLocaleValue.SetAttribute("Group", this.existingGroupDropDownList.SelectedValue);
                }
                else if (!string.IsNullOrEmpty(this.newGroupTextBox.Text))
                {
                    currentLocaleValue.SetAttribute("Group", this.newGroupTextBox.Text);
                }
                else
                {
                    currentLocaleValue.SetAttribute("Group", string.Empty);
                }
            }

            // The updated document replaces the cached XML in view state, so it survives until
            // Save writes it to the list item.
            RenmeToXml = xmlDoc.OuterXml;
        }

        /// <summary>
        /// Method used to set the field values from what is in the XML itself
        /// </summary>
        /// <param name="locale">
        /// The locale to filter on.
        /// </param>
        private void SetFieldsFromXml(int locale)
        {
            // The locale label and hidden field are set before any early return, so even when the
            // fields are cleared, the next SetXmlFromFields writes to this locale. Non-neutral
            // locales show their id number.
            if (locale == 0)
            {
                this.localeLiteral.Text = GeneralUtilities.GetResourceString("Locale_DefaultLabel");
                this.localeHiddenField.Value = "0";
            }
            else
            {
                this.localeLiteral.Text = locale.ToString(CultureInfo.InvariantCulture);
                this.localeHiddenField.Value = locale.ToString(CultureInfo.InvariantCulture);
            }

            // In Add mode the XML is still null on the first request, and this only resets the
            // per-locale fields.
            if (string.IsNullOrEmpty(RenmeToXml))
            {
                ClearFields();
                return;
            }

            var xmlDoc = new XmlDocument { XmlResolver = null };

            xmlDoc.LoadXml(RenmeToXml);

            XmlElement currentLocale;
            if (locale > 0)
            {
                currentLocale = xmlDoc.SelectSingleNode(string.Format("//Item[@Locale='{0}']", locale)) as XmlElement;
            }
            else
            {
                currentLocale = xmlDoc.SelectSingleNode("//Item[@Locale='']") as XmlElement;
            }

            // A locale with no entry yet gets empty fields; typing into them and then saving or
            // switching locale creates its entry.
            if (currentLocale == null)
            {
                ClearFields();
                return;
            }

            // The group is filled first from the entry's Group attribute. PopulateGroups clears
            // the new group text box, then puts the stored group there if no known group matches.
            PopulateGroups(currentLocale.GetAttribute("Group"));
            this.titleTextBox.Text = currentLocale.GetAttribute("Title");
            this.linkTextBox.Text = currentLocale.GetAttribute("Link");
            this.descriptionTextBox.Text = currentLocale.GetAttribute("Description");

            string viewerValue = currentLocale.GetAttribute("Viewer");

            // The "Flash" viewer value shows a notice and re-enables that drop-down item when it
            // exists, so the stored value can still be selected below.
            if (viewerValue == "Flash")
            {
                this.viewerDeprecatedLabel.Visible = true;
                this.viewerDeprecatedLabel.Text = GeneralUtilities.GetResourceString("ManageRenmeToHelpItem_FlashDeprecated");
                var flashListItem = this.viewerDropDownList.Items.FindByValue("Flash");
                if (flashListItem != null)
                {
                    flashListItem.Enabled = true;
                }
            }
            else
            {
                this.viewerDeprecatedLabel.Visible = false;
            }

            // An empty Viewer attribute falls back to the first drop-down item.
            if (!string.IsNullOrEmpty(viewerValue))
            {
                this.viewerDropDownList.SelectedValue = viewerValue;
            }
            else
            {
                this.viewerDropDownList.SelectedIndex = 0;
            }

            // bool.Parse accepts "True" or "False" in any case and throws on other text; a missing
            // attribute leaves the box unticked.
            if (!string.IsNullOrEmpty(currentLocale.GetAttribute("ShowInNewWindow")))
            {
                this.newWindowCheckBox.Checked = bool.Parse(currentLocale.GetAttribute("ShowInNewWindow"));
            }
            else
            {
                this.newWindowCheckBox.Checked = false;
            }
        }

        /// <summary>
        /// Clear the fields from the page.
        /// </summary>
        private void ClearFields()
        {
            // Only the per-locale fields are reset. Scopes, selectors, permissions, icon, size and
            // the other settings belong to the whole item and keep their values across locales.
            this.PopulateGroups(null);
            this.titleTextBox.Text = string.Empty;
            this.descriptionTextBox.Text = string.Empty;
            this.linkTextBox.Text = string.Empty;
            this.newWindowCheckBox.Checked = false;
            this.viewerDropDownList.SelectedIndex = 0;
        }

        /// <summary>
        /// Method called to redirect back to the source, or the input source
        /// </summary>
        /// <param name="sender">
        /// The sender of the event.
        /// </param>
        /// <param name="args">
        /// The arguments for the event.
        /// </param>
        protected void CancelButtonClick(object sender, EventArgs args)
        {
            // Nothing is saved. In a dialog, a "CloseDialog" message is posted to the parent
            // window, or to the parent document when only it supports postMessage. Otherwise the
            // user goes to the items page, or to the Source query parameter when one is given.
            if (IsDialogMode)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("var target = parent.postMessage ? parent : (parent.document.postMessage ? parent.document : undefined); if (target) { target.postMessage('CloseDialog', '*'); };");
                this.Page.ClientScript.RegisterStartupScript(GetType(), "Redirect", sb.ToString(), true);
            }
            else
            {
                SPUtility.Redirect("ZentaRel.RenmeTo/ManageRenmeToHelpItems.aspx", SPRedirectFlags.Static | SPRedirectFlags.RelativeToLayoutsPage | SPRedirectFlags.UseSource, Context);
            }
        }

        /// <summary>
        /// Method called to save the ribbon item as a new item
        /// </summary>
        /// <param name="sender">
        /// The sender of the event.
        /// </param>
        /// <param name="args">
        /// The arguments for the event.
        /// </param>
        protected void SaveAsNewButtonClick(object sender, EventArgs args)
        {
            // Forcing Add creates a new list item with a new unique id from the current fields,
            // even while editing; the item that was opened stays unchanged.
            this.Save(PageUIMode.Add);
        }

        /// <summary>
        /// Method called to save the ribbon item (on edit)
        /// </summary>
        /// <param name="sender">
        /// The sender of the event.
        /// </param>
        /// <param name="args">
        /// The arguments for the event.
        /// </param>
        protected void OkayButtonClick(object sender, EventArgs args)
        {
            // The current mode picks between adding and updating. In Display mode the okay buttons
            // are hidden, so this runs only for Add and Edit.
            this.Save(this.UIMode);
        }

        /// <summary>
        /// Method called to apply all changes - either add or update.  If this is an update, the list item ID will be used.
        /// </summary>
        /// <param name="action">
        /// The action to use when saving (add is an add, edit is an edit)
        /// </param>
        private void Save(PageUIMode action)
        {
            // A failed form digest, or a request that is not a postback, throws before any data is
            // touched. Invalid page validators end the method without a message from this code.
            if (!(SPUtility.ValidateFormDigest() && this.Page.IsPostBack))
            {
                throw new SecurityException("The security validation for the page has failed.");
            }

            if (this.IsValid)
            {
                SPListItem listItem;

                var list = SettingsUtilities.GetRenmeToHelpProviderList(this.Site);

                try
                {
                    // If the item requires creation, let's add it -- otherwise retrieve the existing one
                    //
                    if (action == PageUIMode.Add)
                    {
                        // A new item gets a fresh GUID in RenmeToUniqueId and the current user as
                        // author. An existing item keeps both, and in either case the editor
                        // becomes the current user.
                        listItem = list.AddItem();
                        listItem["RenmeToUniqueId"] = Guid.NewGuid().ToString();
                        listItem[SPBuiltInFieldId.Author] = SPContext.Current.Web.CurrentUser;
                    }
                    else
                    {
                        listItem = list.GetItemById(this.ListItemId);
                    }

                    // Set the editor to the current user
                    //
                    listItem[SPBuiltInFieldId.Editor] = SPContext.Current.Web.CurrentUser;
                }
                catch (ArgumentException e)
                {
                    throw new InvalidOperationException("The list item was not found.", e);
                }

                // A listed icon wins. Only when the drop-down is on "<custom>", whose value is
                // empty, is the trimmed text box used.
                string iconUrl = this.iconUrlTextBox.Text.Trim();

                if (!string.IsNullOrEmpty(this.iconUrlDropDownList.SelectedValue))
                {
                    iconUrl = this.iconUrlDropDownList.SelectedValue;
                }

                var sizeValue = this.sizeDropDownList.SelectedItem.Value;
                var splScopes = new SPFieldMultiChoiceValue();
                var splSelectors = new SPFieldMultiChoiceValue();
                // This variable is shared by both loops below. Each group name reassigns it before
                // use, and the values of ticked items are collected in the fixed group order.
                CheckBoxList checkBoxList = null;

                // Get the scopes from the checkboxes selected
                //
                foreach (string group in new string[] { "Lists", "Libraries", "Pages", "Settings", "Other" })
                {
                    if (group == "Lists")
                    {
                        checkBoxList = this.scopeListsCheckBoxList;
                    }

                    if (group == "Libraries")
                    {
                        checkBoxList = this.scopeLibrariesCheckBoxList;
                    }

                    if (group == "Pages")
                    {
                        checkBoxList = this.scopePagesCheckBoxList;
                    }

                    if (group == "Settings")
                    {
                        checkBoxList = this.scopeSettingsCheckBoxList;
                    }

                    if (group == "Other")
                    {
                        checkBoxList = this.scopeOtherCheckBoxList;
                    }

                    foreach (ListItem item in checkBoxList.Items)
                    {
                        if (item.Selected)
                        {
                            splScopes.Add(item.Value);
                        }
                    }
                }

                // Get the selectors from the checkboxes selected
                //
                foreach (string group in new string[] { "Lists", "Libraries", "Pages", "ListSettings", "LibrarySettings", "SiteSettings", "Other" })
                {
                    if (group == "Lists")
                    {
                        checkBoxList = this.selectorListsCheckBoxList;
                    }

                    if (group == "Libraries")
                    {
                        checkBoxList = this.selectorLibrariesCheckBoxList;
                    }

                    if (group == "Pages")
                    {
                        checkBoxList = this.selectorPagesCheckBoxList;
                    }

                    if (group == "ListSettings")
                    {
                        checkBoxList = this.selectorListSettingsCheckBoxList;
                    }

                    if (group == "LibrarySettings")
                    {
                        checkBoxList = this.selectorLibrarySettingsCheckBoxList;
                    }

                    if (group == "SiteSettings")
                    {
                        checkBoxList = this.selectorSiteSettingsCheckBoxList;
                    }

                    if (group == "Other")
                    {
                        checkBoxList = this.selectorOtherCheckBoxList;
                    }

                    foreach (ListItem item in checkBoxList.Items)
                    {
                        if (item.Selected)
                        {
                            splSelectors.Add(item.Value);
                        }
                    }
                }

                // Get the custom scopes specified in the list box (prevent duplicates in the item)
                //
                if (!string.IsNullOrEmpty(this.customScopeTextBox.Text))
                {
                    // The custom text is split on commas, with empty entries dropped. An entry is
                    // skipped when it already appeared (an exact match) or when it equals a ticked
                    // scope, compared case-insensitively. Kept entries are trimmed when added. For
                    // example, "Foo,Bar,Foo" with "Bar" ticked adds only "Foo".
                    var customScopes = new List<string>();
                    var originalScopes = this.customScopeTextBox.Text.Split(new string[] { ",", }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string scope in originalScopes)
                    {
                        if (!customScopes.Contains(scope))
                        {
                            bool foundValue = false;
                            for (int i = 0; i < splScopes.Count; i++)
                            {
                                if (scope.ToLower() == splScopes[i].ToLower())
                                {
                                    foundValue = true;
                                    break;
                                }
                            }

                            if (!foundValue)
                            {
                                customScopes.Add(scope);
                            }
                        }
                    }

                    foreach (string scope in customScopes)
                    {
                        splScopes.Add(scope.Trim());
                    }
                }

                // Get the custom selectors specified in the list box (prevent duplicates in the item)
                //
                if (!string.IsNullOrEmpty(this.customSelectorTextBox.Text))
                {
                    // Double quotes are turned into single quotes before splitting; apart from
                    // that, the same skip and trim rules as for custom scopes apply.
                    var customSelectors = new List<string>();
                    var originalSelectors = this.customSelectorTextBox.Text.Replace("\"", "'").Split(new string[] { ",", }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string selector in originalSelectors)
                    {
                        if (!customSelectors.Contains(selector))
                        {
                            bool foundValue = false;
                            for (int i = 0; i < splSelectors.Count; i++)
                            {
                                if (selector.ToLower() == splSelectors[i].ToLower())
                                {
                                    foundValue = true;
                                    break;
                                }
                            }

                            if (!foundValue)
                            {
                                customSelectors.Add(selector);
                            }
                        }
                    }

                    foreach (string selector in customSelectors)
                    {
                        splSelectors.Add(selector.Trim());
                    }
                }

                var regexScopeValue = this.regexScopeTextBox.Text;
                var regexInlineHelpScopeValue = this.regexInlineHelpScopeTextBox.Text;

                // The "RegularExpression" marker is added before the empty check, so a scope
                // expression alone meets the scope-or-selector rule. The inline-help marker is
                // added after the check, so an inline-help expression alone does not.
                if (!string.IsNullOrEmpty(regexScopeValue))
                {
                    splScopes.Add("RegularExpression");
                }

                if (splScopes.Count == 0 && splSelectors.Count == 0)
                {
                    this.pageError.Text = SPHttpUtility.NoEncode(GeneralUtilities.GetResourceString("ManageRenmeToHelpItem_AtLeastOneScopeOrSelectorRequiredError"));
                    return;
                }

                if (!string.IsNullOrEmpty(regexInlineHelpScopeValue))
                {
                    splSelectors.Add("RegularExpressionInlineHelp");
                }

                // An icon is required, either picked from the list or typed.
                if (string.IsNullOrEmpty(iconUrl))
                {
                    this.pageError.Text = SPHttpUtility.NoEncode(GeneralUtilities.GetResourceString("ManageRenmeToHelpItem_IconUrlRequiredError"));
                    return;
                }

                // Evaluate the regular expression value (preflight) 
                //
                if (!string.IsNullOrEmpty(regexScopeValue))
                {
                    // Only the scope expression is compiled here, with IgnoreCase, and a parse
                    // error is shown with the regex engine's message.
                    try
                    {
                        new Regex(regexScopeValue, RegexOptions.IgnoreCase);
                    }
                    catch (Exception ex)
                    {
                        this.pageError.Text = "There was an error parsing the provided regular expression: " + ex.Message;
                        return;
                    }
                }

                //
                // Below handles evaluating/verifying all the XML information -- we can't save if this 
                // information is not valid.
                //

                XmlDocument ribbonXml = new XmlDocument { XmlResolver = null };
                try
                {
                    // The locale on screen is flushed into the cached XML first; otherwise edits
                    // made since the last locale switch would not be saved.
                    this.SetXmlFromFields();
                }
                catch (Exception ex)
                {
                    this.pageError.Text = SPHttpUtility.NoEncode(GeneralUtilities.GetResourceString("ManageRenmeToHelpItem_HelpItemDetailsRequiredError") + ": " + ex.Message);
                    return;
                }

                if (string.IsNullOrEmpty(RenmeToXml))
                {
                    this.pageError.Text = SPHttpUtility.NoEncode(GeneralUtilities.GetResourceString("ManageRenmeToHelpItem_HelpItemDetailsRequiredError"));
                    return;
                }
                else
                {
                    // The item title comes from the Item for the web's language, then from the
                    // neutral Item, then from the root's first child. For example, on a 1033 web
                    // with entries for '' and 1031, the neutral entry is used.
                    var defaultLocale = (int)this.Web.Language;

                    ribbonXml.LoadXml(RenmeToXml);

                    var defaultLocaleElement = ribbonXml.SelectSingleNode(string.Format("//Item[@Locale='{0}']", defaultLocale)) as XmlElement;
                    if (defaultLocaleElement == null)
                    {
                        defaultLocaleElement = ribbonXml.SelectSingleNode("//Item[@Locale='']") as XmlElement;
                    }

                    //
                    // If that didn't work, just grab the first element
                    //
                    if (defaultLocaleElement == null && ribbonXml.DocumentElement != null)
                    {
                        defaultLocaleElement = ribbonXml.DocumentElement.FirstChild as XmlElement;
                    }

                    if (defaultLocaleElement == null)
                    {
                        this.pageError.Text = SPHttpUtility.NoEncode(GeneralUtilities.GetResourceString("ManageRenmeToHelpItem_HelpItemDetailsRequiredError"));
                        return;
                    }

                    // 
                    // Test that each item has both a title and a link
                    //
                    var invalidItems = ribbonXml.SelectNodes("//Item[@Title='' or @Link='']");
                    // Any Item with an empty Title or Link attribute blocks the save. Since
                    // SetXmlFromFields writes both attributes whenever either is filled, a locale
                    // with a title but no link ends up here.
                    if (invalidItems != null && invalidItems.Count > 0)
                    {
                        this.pageError.Text = SPHttpUtility.NoEncode(GeneralUtilities.GetResourceString("ManageRenmeToHelpItem_HelpItemDetailsMissingTitleOrLinkError"));
                        return;
                    }

                    var itemTitle = defaultLocaleElement.GetAttribute("Title");

                    // At least one Item must have both a title and a link. When the chosen entry
                    // has no title, the first such Item supplies it.
                    var validItemFound = false;
                    var validItems = ribbonXml.SelectNodes("//Item");
                    if (validItems != null)
                    {
                        foreach (XmlElement element in validItems)
                        {
                            if (!string.IsNullOrEmpty(element.GetAttribute("Title")) && !string.IsNullOrEmpty(element.GetAttribute("Link")))
                            {
                                validItemFound = true;

                                // If we found a valid one, then we can kick out
                                //
                                if (!string.IsNullOrEmpty(itemTitle))
                                {
                                    break;
                                }

                                // Otherwise, let's try to use the item title
                                itemTitle = element.GetAttribute("Title");
                                break;
                            }
                        }
                    }

                    if (!validItemFound)
                    {
                        this.pageError.Text = SPHttpUtility.NoEncode(GeneralUtilities.GetResourceString("ManageRenmeToHelpItem_HelpItemDetailsRequiredError"));
                        return;
                    }

                    if (string.IsNullOrEmpty(itemTitle))
                    {
                        itemTitle = "<none>";
                    }

                    //
                    // Builds up the permissions to save.  When all permissions of a kind are checked, the matching "Any" permission
                    // is saved instead.
                    //
                    var permValues = new List<string>();
                    // For each kind, either its "Any" value is stored or the values of its ticked
                    // items are. An always-show box or a fully ticked list both store "Any"; for
                    // example, every list permission ticked with the box cleared saves only
                    // "AnyListPermission".
                    if (this.listPermissionsAlwaysShowCheckBox.Checked || this.listPermissionsCheckBoxList.Items.Cast<ListItem>().All(permItem => permItem.Selected))
                    {
                        permValues.Add("AnyListPermission");
                    }
                    else
                    {
                        foreach (ListItem permItem in this.listPermissionsCheckBoxList.Items)
                        {
                            if (permItem.Selected && !permValues.Contains(permItem.Value))
                            {
                                permValues.Add(permItem.Value);
                            }
                        }
                    }

                    if (this.personalPermissionsAlwaysShowCheckBox.Checked || this.personalPermissionsCheckBoxList.Items.Cast<ListItem>().All(permItem => permItem.Selected))
                    {
                        permValues.Add("AnyPersonalPermission");
                    }
                    else
                    {
                        foreach (ListItem permItem in this.personalPermissionsCheckBoxList.Items)
                        {
                            if (permItem.Selected && !permValues.Contains(permItem.Value))
                            {
                                permValues.Add(permItem.Value);
                            }
                        }
                    }

                    if (this.siteSettingsPermissionsAlwaysShowCheckBox.Checked || this.siteSettingsPermissionsCheckBoxList.Items.Cast<ListItem>().All(permItem => permItem.Selected))
                    {
                        permValues.Add("AnySiteSettingPermission");
                    }
                    else
                    {
                        foreach (ListItem permItem in this.siteSettingsPermissionsCheckBoxList.Items)
                        {
                            if (permItem.Selected && !permValues.Contains(permItem.Value))
                            {
                                permValues.Add(permItem.Value);
                            }
                        }
                    }

                    // The list is empty only when no kind has always show on and none of their
                    // items is ticked.
                    if (permValues.Count == 0)
                    {
                        this.pageError.Text = SPHttpUtility.NoEncode(GeneralUtilities.GetResourceString("ManageRenmeToHelpItem_AtLeastOnePermissionRequiredError"));
                        return;
                    }

                    var splPermissions = new SPFieldMultiChoiceValue();
                    foreach (string permValue in permValues)
                    {
                        splPermissions.Add(permValue);
                    }

                    //
                    // If we've reached this point, all of the data *should* be valid
                    //

                    // Update the item with the fields for this item
                    //
                    listItem[SPBuiltInFieldId.Title] = itemTitle;
                    // Scopes and permissions are written as multi-choice values, while selectors
                    // are written as the multi-choice value's string form. The list's own field
                    // ids are used to address each column.
                    listItem[list.Fields.GetFieldByInternalName("RenmeToIcon").Id] = new SPFieldUrlValue { Url = iconUrl };
                    listItem[list.Fields.GetFieldByInternalName("RenmeToSize").Id] = sizeValue;
                    listItem[list.Fields.GetFieldByInternalName("RenmeToScope").Id] = splScopes;
                    if (listItem.Fields.ContainsFieldWithStaticName("RenmeToSelector"))
                    {
                        listItem[list.Fields.GetFieldByInternalName("RenmeToSelector").Id] = splSelectors.ToString();
                    }

                    listItem[list.Fields.GetFieldByInternalName("RenmeToPermissions").Id] = splPermissions;

                    listItem[list.Fields.GetFieldByInternalName("RenmeToXml").Id] = this.RenmeToXml;

                    // Empty expressions are still written, which clears any earlier value.
                    // Sequence and AutoShowOnView fall back to 0 when the box is blank or not a
                    // number, because TryParse sets the result to 0 on failure.
                    RibbonItem.SetMetadataValue(listItem, "RegularExpression", regexScopeValue);
                    RibbonItem.SetMetadataValue(listItem, "RegularExpressionInlineHelp", regexInlineHelpScopeValue);

                    var sequenceNumber = 0;
                    if (!string.IsNullOrEmpty(this.sequenceTextBox.Text))
                    {
                        int.TryParse(this.sequenceTextBox.Text, out sequenceNumber);
                    }

                    RibbonItem.SetMetadataValue(listItem, "Sequence", sequenceNumber.ToString());

                    var autoShowOnLoadValue = 0;
                    if (!string.IsNullOrEmpty(this.autoShowOnLoadTextBox.Text))
                    {
                        int.TryParse(this.autoShowOnLoadTextBox.Text, out autoShowOnLoadValue);
                    }

                    RibbonItem.SetMetadataValue(listItem, "AutoShowOnView", autoShowOnLoadValue.ToString());

                    // An empty picker writes null. Otherwise the date is written with the server's
                    // current culture, which is the culture OnLoad parses it with.
                    RibbonItem.SetMetadataValue(listItem, "AutoShowOnViewAfter", this.autoShowAfterDateTime.IsDateEmpty ? null : this.autoShowAfterDateTime.SelectedDate.ToString());

                    // The cache is cleared only after a successful update, so readers of the help
                    // items load the saved version next time.
                    listItem.Update();

                    SettingsUtilities.ClearHelpItemsFromCache(listItem.ParentList);

                    // In a dialog, the save message is shown with an alert and the dialog is
                    // closed by the same parent message as Cancel; otherwise the user is
                    // redirected as in Cancel.
                    if (IsDialogMode)
                    {
                        StringBuilder sb = new StringBuilder();
                        sb.AppendFormat("alert(\"{0}\");", GeneralUtilities.GetResourceString("ManageRenmeToHelpItem_SaveComplete"));
                        sb.Append("var target = parent.postMessage ? parent : (parent.document.postMessage ? parent.document : undefined); if (target) { target.postMessage('CloseDialog', '*'); };");
                        this.Page.ClientScript.RegisterStartupScript(GetType(), "Redirect", sb.ToString(), true);
                    }
                    else
                    {
                        SPUtility.Redirect("ZentaRel.RenmeTo/ManageRenmeToHelpItems.aspx", SPRedirectFlags.Static | SPRedirectFlags.RelativeToLayoutsPage | SPRedirectFlags.UseSource, Context);
                    }
                }
            }
        }

        /// <summary>
        /// Method called to delete a ribbon item that already exists
        /// </summary>
        /// <param name="sender">
        /// The sender of the event.
        /// </param>
        /// <param name="args">
        /// The arguments for the event.
        /// </param>
        protected void DeleteButtonClick(object sender, EventArgs args)
        {
            // Form digest and postback are checked as in Save. An item that is still in Add mode
            // throws InvalidOperationException, and a missing id is rethrown with the same message
            // Save uses.
            if (!(SPUtility.ValidateFormDigest() && this.Page.IsPostBack))
            {
                throw new SecurityException("The security validation for the page has failed.");
            }

            var list = SettingsUtilities.GetRenmeToHelpProviderList(this.Site);

            SPListItem listItem;
            try
            {
                if (this.UIMode == PageUIMode.Add)
                {
                    throw new InvalidOperationException("You cannot delete an item that has not been created.");
                }

                listItem = list.GetItemById(this.ListItemId);
            }
            catch (ArgumentException e)
            {
                throw new InvalidOperationException("The list item was not found.", e);
            }

            // The item is deleted at once, with no confirmation step in this code, and the help
            // item cache is cleared afterwards.
            listItem.Delete();

            SettingsUtilities.ClearHelpItemsFromCache(listItem.ParentList);

            if (IsDialogMode)
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendFormat("alert(\"{0}\");", GeneralUtilities.GetResourceString("ManageRenmeToHelpItem_DeleteComplete"));
                sb.Append("var target = parent.postMessage ? parent : (parent.document.postMessage ? parent.document : undefined); if (target) { target.postMessage('CloseDialog', '*'); };");
                this.Page.ClientScript.RegisterStartupScript(GetType(), "Redirect", sb.ToString(), true);
            }
            else
            {
                SPUtility.Redirect("ZentaRel.RenmeTo/ManageRenmeToHelpItems.aspx", SPRedirectFlags.Static | SPRedirectFlags.RelativeToLayoutsPage | SPRedirectFlags.UseSource, Context);
            }
        }

        /// <summary>
        /// Disable editing on the ribbon item (for display)
        /// </summary>
        private void DisableEditing()
        {
            // Every input that changes the item is disabled. The permission check box lists are
            // hidden instead, so only their always-show boxes stay visible.
            this.scopeListsCheckBoxList.Enabled = false;
            this.scopeLibrariesCheckBoxList.Enabled = false;
            this.scopePagesCheckBoxList.Enabled = false;
            this.scopeSettingsCheckBoxList.Enabled = false;
            this.scopeOtherCheckBoxList.Enabled = false;
            this.autoShowAfterDateTime.Enabled = false;
            this.autoShowOnLoadTextBox.Enabled = false;
            this.selectorListsCheckBoxList.Enabled = false;
            this.selectorLibrariesCheckBoxList.Enabled = false;
            this.selectorPagesCheckBoxList.Enabled = false;
            this.selectorListSettingsCheckBoxList.Enabled = false;
            this.selectorLibrarySettingsCheckBoxList.Enabled = false;
            this.selectorSiteSettingsCheckBoxList.Enabled = false;
            this.selectorOtherCheckBoxList.Enabled = false;
            this.sizeDropDownList.Enabled = false;
            this.iconUrlTextBox.Enabled = false;

            var sku = GeneralUtilities.GetSharePointSku();

            // Disabling the pickers is skipped on the Standard SKU, where they are never built.
            // The null tests cover pickers whose creation failed, and any error from disabling
            // them is ignored.
            if (sku != GeneralUtilities.SharePointSku.Standard)
            {
                try
                {
                    if (this.iconAssetUrlSelector != null)
                    {
                        this.iconAssetUrlSelector.Enabled = false;
                    }

                    if (this.linkAssetUrlSelector != null)
                    {
                        this.linkAssetUrlSelector.Enabled = false;
                    }
                }
                catch
                {
                }
            }

            this.existingGroupDropDownList.Enabled = false;
            this.newGroupTextBox.Enabled = false;
            this.titleTextBox.Enabled = false;
            this.descriptionTextBox.Enabled = false;
            this.linkTextBox.Enabled = false;
            this.newWindowCheckBox.Enabled = false;
            this.viewerDropDownList.Enabled = false;
            this.customScopeTextBox.Enabled = false;
            this.regexScopeTextBox.Enabled = false;
            this.regexInlineHelpScopeTextBox.Enabled = false;
            this.sequenceTextBox.Enabled = false;
            this.listPermissionsAlwaysShowCheckBox.Enabled = false;
            this.listPermissionsCheckBoxList.Visible = false;
            this.personalPermissionsAlwaysShowCheckBox.Enabled = false;
            this.personalPermissionsCheckBoxList.Visible = false;
            this.siteSettingsPermissionsAlwaysShowCheckBox.Enabled = false;
            this.siteSettingsPermissionsCheckBoxList.Visible = false;
        }

        /// <summary>
        /// Method taking string values and returning enum values for the page state
        /// </summary>
        /// <param name="value">
        /// The value of the page state as a string.
        /// </param>
        /// <returns>
        /// The UI mode of the page interpreted from string to enum.
        /// </returns>
        private static PageUIMode PageUIModeFromString(string value)
        {
            // Matching is ordinal and ignores case; anything else, including null or empty text,
            // gives Add. For example, "EDIT" gives Edit, while "view" gives Add.
            if (!string.IsNullOrEmpty(value))
            {
                if (string.Compare(value, "add", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return PageUIMode.Add;
                }

                if (string.Compare(value, "edit", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return PageUIMode.Edit;
                }

                if (string.Compare(value, "display", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return PageUIMode.Display;
                }
            }

            return PageUIMode.Add;
        }

        /// <summary>
        /// Method used to reset the list box status upon change of locale
        /// </summary>
        /// <param name="sender">
        /// The sender of the event.
        /// </param>
        /// <param name="e">
        /// The arguments for the event.
        /// </param>
        protected void LocaleDropDownListSelectedIndexChanged(object sender, EventArgs e)
        {
            // The shown locale is flushed to the XML under the old locale from the hidden field,
            // then the new one is loaded. For example, going from neutral to 1033 writes the
            // Locale='' entry, and then SetFieldsFromXml(1033) sets the hidden field to "1033". If
            // the flush fails, the error is shown and the fields stay on the old locale.
            try
            {
                this.SetXmlFromFields();
            }
            catch (Exception ex)
            {
                this.pageError.Text = SPHttpUtility.NoEncode(GeneralUtilities.GetResourceString("ManageRenmeToHelpItem_HelpItemError")) + ": " + ex.Message;
                return;
            }

            if (string.IsNullOrEmpty(this.localeDropDownList.SelectedValue))
            {
                SetFieldsFromXml(0);
            }
            else
            {
                SetFieldsFromXml(int.Parse(this.localeDropDownList.SelectedValue));
            }

            // Only the panel with the per-locale fields is refreshed by this asynchronous
            // postback.
            this.ribbonItemUpdatePanel.Update();
        }

        /// <summary>
        /// Method controlling the handling when the checkbox has changed
        /// </summary>
        /// <param name="sender">
        /// The sender of the event.
        /// </param>
        /// <param name="e">
        /// The arguments for the event.
        /// </param>
        protected void ListPermissionsAlwaysShowCheckBoxCheckedChanged(object sender, EventArgs e)
        {
            // If the always show check box is enabled, the list is disabled while it is checked.  All of the
            // check boxes in the list are selected either way.
            if (this.listPermissionsAlwaysShowCheckBox.Enabled)
            {
                listPermissionsCheckBoxList.Enabled = !listPermissionsAlwaysShowCheckBox.Checked;
            }

            // Every item is ticked whether the box was checked or cleared, so clearing always show
            // starts from a full list that the user narrows down.
            foreach (ListItem item in listPermissionsCheckBoxList.Items)
            {
                item.Selected = true;
            }

            // The permissions panel is refreshed so the new enabled state and ticks reach the
            // browser in the partial postback.
            this.permissionsUpdatePanel.Update();
        }

        /// <summary>
        /// Method controlling the handling when the checkbox has changed
        /// </summary>
        /// <param name="sender">
        /// The sender of the event.
        /// </param>
        /// <param name="e">
        /// The arguments for the event.
        /// </param>
        protected void PersonalPermissionsAlwaysShowCheckBoxCheckedChanged(object sender, EventArgs e)
        {
            // Same rule as the list permissions handler: while the box is enabled, the list is
            // disabled whenever always show is checked.
            if (this.personalPermissionsAlwaysShowCheckBox.Enabled)
            {
                personalPermissionsCheckBoxList.Enabled = !personalPermissionsAlwaysShowCheckBox.Checked;
            }

            // The items are ticked in both directions here as well, so a full list is the starting
            // point after always show is cleared.
            foreach (ListItem item in personalPermissionsCheckBoxList.Items)
            {
                item.Selected = true;
            }

            this.permissionsUpdatePanel.Update();
        }

        /// <summary>
        /// Method controlling the handling when the checkbox has changed
        /// </summary>
        /// <param name="sender">
        /// The sender of the event.
        /// </param>
        /// <param name="e">
        /// The arguments for the event.
        /// </param>
        protected void SiteSettingsPermissionsAlwaysShowCheckBoxCheckedChanged(object sender, EventArgs e)
        {
            // Same rule as the other two handlers, applied to the site settings permissions.
            if (this.siteSettingsPermissionsAlwaysShowCheckBox.Enabled)
            {
                siteSettingsPermissionsCheckBoxList.Enabled = !siteSettingsPermissionsAlwaysShowCheckBox.Checked;
            }

            // All site settings items are ticked; Save then stores "AnySiteSettingPermission"
            // until the user unticks at least one item.
            foreach (ListItem item in siteSettingsPermissionsCheckBoxList.Items)
            {
                item.Selected = true;
            }

            this.permissionsUpdatePanel.Update();
        }
    }
}
