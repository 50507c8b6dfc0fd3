/*
 * Loads, shows and saves help provider list settings for the current site collection. These
 * settings are inline help, caching, icon texts and, outside the Express and ExpressTrial license
 * types, whether the site's list inherits from a farm or web application hub list. Page_Load
 * checks the license and fills the controls once, on the first request. It also stores the
 * starting inheritance value in view state through OriginalInheritanceSetting.
 * OnInheritCheckedChanged runs on an asynchronous postback registered in OnInit and switches the
 * copy and delete panels. OkayButtonClick saves the settings and may then copy hub items into the
 * local list or recycle local items that match hub items through DeleteItems, before returning the
 * user to settings.aspx.
 */
using System;
using System.Text;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Security;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint;
using ZentaRel.RenmeTo.Data;
using Microsoft.SharePoint.Administration.Health;
using ZentaRel.RenmeTo.Utilities;
using System.Xml;
using System.Collections.Generic;

namespace ZentaRel.RenmeTo.ApplicationPages
{
    /// <summary>
    /// This is the Site Settings Provider Settings Page.
    /// </summary>
    public class RenmeToHelpProviderSettingsPageBase : LayoutsPageBase
    {
        /// <summary>
        /// The version label.
        /// </summary>
        protected Label versionLabel;

        /// <summary>
        /// The farm site label.
        /// </summary>
        protected Label farmHubSiteLabel;

        /// <summary>
        /// The web app site label.
        /// </summary>
        protected Label webAppHubSiteLabel;

        /// <summary>
        /// The farm hub label.
        /// </summary>
        protected UserControl farmHubLabelSection;

        /// <summary>
        /// The farm hub copy items.
        /// </summary>
        protected CheckBox copyFarmHubCheckBox;

        /// <summary>
        /// The web app label.
        /// </summary>
        protected UserControl webAppHubLabelSection;

        /// <summary>
        /// The inherit form.
        /// </summary>
        protected UserControl inheritFormSection;

        /// <summary>
        /// The enable inline help section.
        /// </summary>
        protected UserControl enableInlineHelpSection;

        /// <summary>
        /// THe inherit check box.
        /// </summary>
        protected CheckBox inheritCheckBox;

        /// <summary>
        /// The enable inline help checkbox.
        /// </summary>
        protected CheckBox enableInlineHelpCheckBox;

        /// <summary>
        /// Refreshed at the end of OnInheritCheckedChanged, so the visibility changes made in that
        /// handler are sent back in the asynchronous response.
        /// </summary>
        protected UpdatePanel inheritUpdatePanel;

        /// <summary>
        /// The copy items panel.
        /// </summary>
        protected Panel copyItemsPanel;

        /// <summary>
        /// The copy from web app hub checkbox.
        /// </summary>
        protected CheckBox copyWebHubCheckBox;

        /// <summary>
        /// The delete copied items panel.
        /// </summary>
        protected Panel deleteCopiedItemsPanel;

        /// <summary>
        /// The delete web app copied items checkbox.
        /// </summary>
        protected CheckBox deleteWebAppItemsCheckBox;

        /// <summary>
        /// The delete farm copied items checkbox.
        /// </summary>
        protected CheckBox deleteFarmItemsCheckBox;

        /// <summary>
        /// The enable caching check box.
        /// </summary>
        protected CheckBox cachingEnabledCheckBox;

        /// <summary>
        /// The cache duration.
        /// </summary>
        protected InputFormTextBox cacheDurationTextBox;

        /// <summary>
        /// The input form required field validator.
        /// </summary>
        protected InputFormRequiredFieldValidator InputFormRequiredFieldValidator1;

        /// <summary>
        /// The cache duration range validator.
        /// </summary>
        protected InputFormRangeValidator cacheDurationRangeValidator;

        /// <summary>
        /// The page error.
        /// </summary>
        protected Literal pageError;

        /// <summary>
        /// The list placeholder.
        /// </summary>
        protected PlaceHolder propertySheetPlaceHolder;

        /// <summary>
        /// The license type.
        /// </summary>
        protected Literal invalidLicenseLiteral;

        /// <summary>
        /// The default icon text.
        /// </summary>
        protected InputFormTextBox inlineHelpIconDefaultTextBox;

        /// <summary>
        /// The hover icon text.
        /// </summary>
        protected InputFormTextBox inlineHelpIconHoverTextBox;

        /// <summary>
        /// Hacky way we found for requiring the site admin.
        /// </summary>
        protected override bool RequireSiteAdministrator
        {
            // Returning true makes LayoutsPageBase require a site collection administrator, on top
            // of the permission in RightsRequired.
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Gets the required activities for the page to load.
        /// </summary>
        protected override SPBasePermissions RightsRequired
        {
            get
            {
                // The base page checks this permission against the current user before the page
                // runs.
                return SPBasePermissions.ManageLists;
            }
        }

        /// <summary>
        /// Makes sure a ScriptManager exists and registers the inherit check box for asynchronous
        /// postbacks, so ticking it reaches OnInheritCheckedChanged without a full page reload.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);

            // Add the script manager so the update panel is ajaxified.
            ScriptManager scriptManager = ScriptManager.GetCurrent(this.Page);

            // A page may hold only one ScriptManager, so one is added only when none exists;
            // AddAt(0) puts it ahead of every other control in the form.
            if (scriptManager == null)
            {
                scriptManager = new ScriptManager();
                Page.Form.Controls.AddAt(0, scriptManager);
            }

            // GetCurrent is asked again here so that the lookup also finds a manager that was just
            // added above.
            ScriptManager manager = ScriptManager.GetCurrent(this.Page);

            if (manager != null)
            {
                manager.RegisterAsyncPostBackControl(this.inheritCheckBox);
            }
        }

        /// <summary>
        /// Gets or sets the original inheritance setting.
        /// </summary>
        public bool OriginalInheritanceSetting
        {
            get
            {                
                // A missing view state entry reads as true, so the list counts as inheriting until
                // Page_Load stores the real value. The value is kept as the text "True" or "False"
                // and is parsed back with bool.Parse.
                return (this.ViewState["OriginalInheritanceSetting"] == null || bool.Parse(this.ViewState["OriginalInheritanceSetting"].ToString()));
            }

            set
            {
                this.ViewState["OriginalInheritanceSetting"] = value.ToString();
            }
        }

        /// <summary>
        /// The page load for the control.
        /// </summary>
        /// <param name="sender">The object firing the event.</param>
        /// <param name="e">The event arguments.</param>
        protected void Page_Load(object sender, EventArgs e)
        {
            // The license check runs on every request, postbacks included. An invalid license
            // hides the settings, shows the error text and skips the rest of the method.
            License license = LicenseManagement.GetCachedLicense();

            if (!LicenseManagement.IsLicenseValid(license))
            {
                this.propertySheetPlaceHolder.Visible = false;
                this.pageError.Visible = true;
                this.pageError.Text = GeneralUtilities.GetResourceString("License_GenericInvalid");

                return;
            }

            // Controls are filled only on the first request. On postbacks their values come from
            // view state and the posted form, so filling them again here would overwrite the
            // user's edits before OkayButtonClick reads them.
            if (!this.IsPostBack)
            {
                SPList helpProvider = SettingsUtilities.GetRenmeToHelpProviderList(SPContext.Current.Site);

                if (helpProvider == null)
                {
                    // Without the provider list there is nothing to configure, so the page stops
                    // with an error.
                    throw new SPException(
                        GeneralUtilities.GetResourceString("ManageRenmeToHelpProviderSettings_ProviderFeatureNotActivatedError"));
                }

                this.versionLabel.Text = LicenseManagement.GetLicenseInfo(license, false);

                // Inline help is hidden for a provider site that is neither the farm hub nor the
                // web application hub. Hub sites, and sites that fail the provider site check, see
                // the check box.
                if (SettingsUtilities.IsRenmeToHelpProviderSite(SPContext.Current.Site)
                    && !SettingsUtilities.IsRenmeToHelpProviderFarmHubSite(SPContext.Current.Site)
                    && !SettingsUtilities.IsRenmeToHelpProviderWebAppHubSite(SPContext.Current.Site))
                {
                    this.enableInlineHelpSection.Visible = false;
                }
                else
                {
                    this.enableInlineHelpCheckBox.Checked = SettingsUtilities.GetHelpProviderListInlineHelpEnabledSetting(helpProvider);

                    SPList webAppList = SettingsUtilities.GetRenmeToHelpProviderWebApplicationHubList(SPContext.Current.Site);

                    // When this site's list is the web application hub list and the farm hub list
                    // has inline help turned off, the check box is disabled. OkayButtonClick then
                    // skips saving that setting because it tests Enabled.
                    if (webAppList != null && helpProvider.ID == webAppList.ID)
                    {
                        SPList farmList = SettingsUtilities.GetRenmeToHelpProviderFarmHubList();

                        if (farmList != null)
                        {
                            if (!SettingsUtilities.GetHelpProviderListInlineHelpEnabledSetting(farmList))
                            {
                                this.enableInlineHelpCheckBox.Enabled = false;
                                this.enableInlineHelpCheckBox.ToolTip = "The Inline Help Setting is currently disabled at the Farm Hub and cannot be changed here.";
                            }
                        }
                    }
                }

                // For Express and ExpressTrial licenses all the hub inheritance controls are
                // skipped, and the else branch below hides their sections.
                if (license.LicenseType != LicenseType.Express && license.LicenseType != LicenseType.ExpressTrial)
                {
                    bool isInheritanceChecked = SettingsUtilities.GetHelpProviderListsInheritsHub(helpProvider);
                    this.inheritCheckBox.Checked = isInheritanceChecked;
                    // Stored so that OnInheritCheckedChanged and OkayButtonClick can tell a switch
                    // from not inheriting to inheriting, which is the only case that offers
                    // deletion of copied items.
                    this.OriginalInheritanceSetting = isInheritanceChecked;

                    SPList farmList = SettingsUtilities.GetRenmeToHelpProviderFarmHubList();
                    SPList webAppList = SettingsUtilities.GetRenmeToHelpProviderWebApplicationHubList(SPContext.Current.Site);

                    // These two flags record whether a hub other than this list exists to copy
                    // from. A hub whose list is this very list can't be a source.
                    bool webAppCopyValid = true;

                    if (webAppList == null || (webAppList.ID == helpProvider.ID))
                    {
                        // Both Visible and Enabled are cleared because OnInheritCheckedChanged
                        // tests Enabled while OkayButtonClick tests Visible.
                        this.copyWebHubCheckBox.Visible = false;
                        this.deleteWebAppItemsCheckBox.Visible = false;

                        this.copyWebHubCheckBox.Enabled = false;
                        this.deleteWebAppItemsCheckBox.Enabled = false;    

                        webAppCopyValid = false;
                    }

                    bool farmCopyValid = true;

                    if (farmList == null || (farmList.ID == helpProvider.ID))
                    {
                        this.copyFarmHubCheckBox.Visible = false;
                        this.deleteFarmItemsCheckBox.Visible = false;
                        
                        this.copyFarmHubCheckBox.Enabled = false;
                        this.deleteFarmItemsCheckBox.Enabled = false;

                        farmCopyValid = false;
                    }
                    
                    // Hide the entire label section if it's the farm hub site
                    if ((farmList != null && farmList.ID == helpProvider.ID) ||
                        ((farmList == null && webAppList == null) || 
                        (farmList == null && webAppList.ID == helpProvider.ID)))
                    {
                        // Reached when this list is the farm hub, when neither hub exists, or when
                        // there is no farm hub and this list is the web application hub. In the
                        // last clause webAppList can't be null, because the clause before it
                        // already covers both hubs being null.
                        this.inheritFormSection.Visible = false;
                        farmCopyValid = false;
                        webAppCopyValid = false;
                    }                    

                    // The copy panel starts visible only when the list doesn't inherit, the
                    // inherit section is shown and at least one hub can be copied from. Example:
                    // with only a farm hub that differs from this list, farmCopyValid stays true
                    // and the panel shows.
                    if (!isInheritanceChecked && this.inheritFormSection.Visible)
                    {
                        if (webAppCopyValid || farmCopyValid)
                        {
                            this.copyItemsPanel.Visible = true;
                        }
                    }

                    // The farm label covers three cases: this site is the farm hub, no farm hub is
                    // set, or the farm hub's site URL is formatted into the text.
                    if (SettingsUtilities.IsRenmeToHelpProviderFarmHubSite(this.Site))
                    {
                        this.farmHubSiteLabel.Text = GeneralUtilities.GetResourceString("ManageRenmeToHelpProviderSettings_FarmHubSite_IsFarmHub");
                    }
                    else if (farmList == null)
                    {
                        this.farmHubSiteLabel.Text = GeneralUtilities.GetResourceString("ManageRenmeToHelpProviderSettings_FarmHubSite_NoFarmHubSet");
                    }
                    else
                    {
                        this.farmHubSiteLabel.Text = string.Format(GeneralUtilities.GetResourceString("ManageRenmeToHelpProviderSettings_FarmHubSite_Value"), farmList.ParentWeb.Site.Url);
                    }

                    // In the first two cases the label text gets the web application's Default
                    // zone URL; in the last case it gets the hub site's URL.
                    if (SettingsUtilities.IsRenmeToHelpProviderWebAppHubSite(this.Site))
                    {
                        this.webAppHubSiteLabel.Text = string.Format(GeneralUtilities.GetResourceString("ManageRenmeToHelpProviderSettings_WebAppHubSite_IsWebAppHub"), this.Site.WebApplication.GetResponseUri(SPUrlZone.Default).ToString());
                    }
                    else if (webAppList == null)
                    {
                        this.webAppHubSiteLabel.Text = string.Format(GeneralUtilities.GetResourceString("ManageRenmeToHelpProviderSettings_WebAppHubSite_NoWebAppHubSet"), this.Site.WebApplication.GetResponseUri(SPUrlZone.Default).ToString());
                    }
                    else
                    {
                        this.webAppHubSiteLabel.Text = string.Format(GeneralUtilities.GetResourceString("ManageRenmeToHelpProviderSettings_WebAppHubSite_Value"), webAppList.ParentWeb.Site.Url);
                    }
                }
                else
                {
                    // Express editions get no hub features, so the inherit section and both hub
                    // labels are hidden.
                    this.inheritFormSection.Visible = false;
                    this.farmHubLabelSection.Visible = false;
                    this.webAppHubLabelSection.Visible = false;
                }

                int cacheDurationInMinutes;

                // The caching flag is returned and the duration comes back through the out
                // parameter. The duration is written with invariant culture digits, for example 30
                // becomes "30".
                this.cachingEnabledCheckBox.Checked = SettingsUtilities.GetHelpProviderListCacheSettings(helpProvider, out cacheDurationInMinutes);
                this.cacheDurationTextBox.Text = cacheDurationInMinutes.ToString(System.Globalization.CultureInfo.InvariantCulture);

                string defaultIconSetting;
                string hoverIconSetting;

                // The icon texts are loaded whatever the license type, and OkayButtonClick saves
                // them on every successful save.
                SettingsUtilities.GetHelpProviderListInlineHelpIconSettings(helpProvider, out defaultIconSetting, out hoverIconSetting);

                this.inlineHelpIconDefaultTextBox.Text = defaultIconSetting;
                this.inlineHelpIconHoverTextBox.Text = hoverIconSetting;                
            }
        }

        /// <summary>
        /// Fires when the value of the checkbox changes.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The e.</param>
        protected void OnInheritCheckedChanged(object sender, EventArgs e)
        {
            // The copy panel shows only when inheritance is off. It is then hidden again if
            // Page_Load disabled both copy check boxes, because no usable hub exists.
            this.copyItemsPanel.Visible = !this.inheritCheckBox.Checked;

            if (!copyWebHubCheckBox.Enabled && !copyFarmHubCheckBox.Enabled)
            {
                this.copyItemsPanel.Visible = false;
            }

            // With inheritance checked, the delete panel is shown only if the list did not inherit
            // when the page first loaded and at least one delete box is enabled. If the list
            // already inherited, the panel's visibility is left as it was. Unchecking always hides
            // it.
            if (this.inheritCheckBox.Checked)
            {
                if (!this.deleteWebAppItemsCheckBox.Enabled && !this.deleteFarmItemsCheckBox.Enabled)
                {
                    this.deleteCopiedItemsPanel.Visible = false;
                }
                else if (!this.OriginalInheritanceSetting && this.inheritCheckBox.Checked)
                {
                    this.deleteCopiedItemsPanel.Visible = true;
                }
            }
            else
            {
                this.deleteCopiedItemsPanel.Visible = false;
            }

            // Sends the changed panel visibility back in the asynchronous response.
            this.inheritUpdatePanel.Update();
        }

        /// <summary>
        /// Cancel button processing (redirects to the site settings page).
        /// </summary>
        /// <param name="sender">The object instance firing the click event.</param>
        /// <param name="args">The event arguments.</param>
        protected void CancelButtonClick(object sender, EventArgs args)
        {
            // Uses the same redirect call as the end of OkayButtonClick, so nothing is saved.
            SPUtility.Redirect("settings.aspx", SPRedirectFlags.Static, this.Context);
        }

        /// <summary>
        /// OK button processing (saves the help provider settings and copies or deletes hub items).
        /// </summary>
        /// <param name="sender">The object instance firing the click event.</param>
        /// <param name="args">The event arguments.</param>
        protected void OkayButtonClick(object sender, EventArgs args)
        {
            // Only the license type is used here, to decide whether inheritance is saved and
            // whether copy or delete can run.
            License license = LicenseManagement.GetCachedLicense();

            // A post without a valid form digest for this site is rejected, and so is a request
            // that isn't a postback. The handler therefore acts only on a submitted form.
            if (!SPUtility.ValidateFormDigest() || !Page.IsPostBack)
            {
                throw new SecurityException("The security validation for the page has failed.");
            }

            // When a validator fails, nothing is saved and the page renders again with the
            // validator messages.
            if (this.IsValid)
            {
                SPList helpProvider = SettingsUtilities.GetRenmeToHelpProviderList(SPContext.Current.Site);

                if (helpProvider == null)
                {
                    throw new SPException(
                        GeneralUtilities.GetResourceString("ManageRenmeToHelpProviderSettings_ProviderFeatureNotActivatedError"));
                }

                int cacheDurationInMinutes;

                // An empty or non-numeric duration marks the range validator invalid so its
                // message shows, and nothing is saved. Example: "abc" fails TryParse, while "30"
                // gives 30.
                if (string.IsNullOrEmpty(this.cacheDurationTextBox.Text) || !int.TryParse(this.cacheDurationTextBox.Text, out cacheDurationInMinutes))
                {
                    this.cacheDurationRangeValidator.IsValid = false;
                    return;
                }

                bool cachingEnabled = this.cachingEnabledCheckBox.Checked;
                // A hidden inherit section counts as inheriting. For a hub list with nothing above
                // it, this saves true and skips the copy step below.
                bool isInherited = (this.inheritCheckBox.Checked || !this.inheritFormSection.Visible);

                try
                {
                    // A disabled check box keeps the stored value, so a farm hub that has inline
                    // help switched off can't be overridden from the web application hub.
                    if (this.enableInlineHelpCheckBox.Enabled)
                    {
                        SettingsUtilities.SetHelpProviderListInlineHelpEnabledSetting(helpProvider, this.enableInlineHelpCheckBox.Checked);
                    }

                    SettingsUtilities.SetHelpProviderListCacheSettings(helpProvider, cachingEnabled, cacheDurationInMinutes);

                    if (license.LicenseType != LicenseType.Express && license.LicenseType != LicenseType.ExpressTrial)
                    {
                        SettingsUtilities.SetHelpProviderListsInheritsHub(helpProvider, isInherited);
                    }

                    // The cache is cleared only after the writes above succeed. An exception jumps
                    // to the catch before this line runs.
                    SettingsUtilities.ClearHelpItemsFromCache(helpProvider);

                    SettingsUtilities.SetHelpProviderListInlineHelpIconSettings(helpProvider, this.inlineHelpIconDefaultTextBox.Text, this.inlineHelpIconHoverTextBox.Text);
                }
                catch (Exception settingsException)
                {
                    // Settings written before the failure stay written, because nothing here
                    // undoes them. The page stays open and shows the message.
                    this.pageError.Text = "An error occurred saving the settings: " + settingsException.Message;
                    return;
                }

                if (license.LicenseType != LicenseType.Express && license.LicenseType != LicenseType.ExpressTrial)
                {
                    // Copying applies only when the list is saved as not inheriting.
                    if (!isInherited)
                    {
                        // Visible is tested because Page_Load hides the boxes for hubs that are
                        // missing or that are this list.
                        if ((this.copyFarmHubCheckBox.Visible && this.copyFarmHubCheckBox.Checked) 
                            || (this.copyWebHubCheckBox.Visible && this.copyWebHubCheckBox.Checked))
                        {                            
                            // Totals are summed over both hubs. Example: the farm adds 3 and
                            // updates 1, and the web application hub adds 2, so the message reads
                            // 5 added and 1 changed.
                            int addedCount = 0;
                            int updatedCount = 0;                                

                            try
                            {
                                if (this.copyFarmHubCheckBox.Visible && this.copyFarmHubCheckBox.Checked)
                                {
                                    // The hub list is fetched again at save time. If none is
                                    // found, the copy from that hub is skipped without any
                                    // message.
                                    SPList farmList = SettingsUtilities.GetRenmeToHelpProviderFarmHubList();

                                    if (farmList != null)
                                    {
                                        // The whole hub list is exported as XML and imported into
                                        // the local list, and the import reports its added and
                                        // updated counts through its out parameters.
                                        XmlDocument xmlDoc = ExportImportUtilities.ExportAsXml(farmList, null, null);
                                        ExportImportUtilities.Import(helpProvider, xmlDoc, false, null, out int itemsAdded, out int itemsUpdated);

                                        addedCount += itemsAdded;
                                        updatedCount += itemsUpdated;
                                    }
                                }

                                if (this.copyWebHubCheckBox.Visible && this.copyWebHubCheckBox.Checked)
                                {
                                    SPList webList = SettingsUtilities.GetRenmeToHelpProviderWebApplicationHubList(SPContext.Current.Site);

                                    if (webList != null)
                                    {
                                        XmlDocument xmlDoc = ExportImportUtilities.ExportAsXml(webList, null, null);
                                        ExportImportUtilities.Import(helpProvider, xmlDoc, false, null, out int itemsAdded, out int itemsUpdated);

                                        addedCount += itemsAdded;
                                        updatedCount += itemsUpdated;
                                    }
                                }

                            }
                            catch (Exception copyException)
                            {
                                // Items imported before the failure stay in the local list, and
                                // the message appears on the page.
                                this.pageError.Text = "An error occurred copying the help items from the hub site: " + copyException.Message;
                                return;
                            }

                            // Need to refresh the page now.                            
                            StringBuilder javaScriptStringBuilder = new StringBuilder();
                            // A startup script shows the counts and then navigates to
                            // settings.aspx under the site's layouts folder; a server redirect
                            // would skip the alert. The return below keeps the delete step and the
                            // redirect from running.
                            javaScriptStringBuilder.AppendFormat("alert('The copy operation completed successfullly ({0} items added, {1} items changed).');", addedCount, updatedCount);
                            javaScriptStringBuilder.AppendFormat("window.location.href='{0}';", SPUrlUtility.CombineUrl(this.Site.ServerRelativeUrl, GeneralUtilities.GetLayoutsFolder() + "settings.aspx"));
                            this.Page.ClientScript.RegisterStartupScript(this.GetType(), "Finished", javaScriptStringBuilder.ToString(), true);

                            return;
                        }
                    }

                    // Deletion is offered only on a switch from not inheriting to inheriting,
                    // found by comparing with the value stored in view state at first load.
                    if (isInherited && !this.OriginalInheritanceSetting)
                    {
                        // Need to look at the checkboxes and see if they've hooked up to delete anything.
                        if ((this.deleteFarmItemsCheckBox.Visible && this.deleteFarmItemsCheckBox.Checked)
                            || (this.deleteWebAppItemsCheckBox.Visible && this.deleteWebAppItemsCheckBox.Checked))
                        {
                            int deletedItems = 0;
                            
                            try
                            {
                                // Here the web application hub is handled before the farm hub, the
                                // reverse of the copy order.
                                if (this.deleteWebAppItemsCheckBox.Visible && this.deleteWebAppItemsCheckBox.Checked)
                                {
                                    SPList webAppHub = SettingsUtilities.GetRenmeToHelpProviderWebApplicationHubList(SPContext.Current.Site);

                                    if (webAppHub != null)
                                    {
                                        // Adds the number of local items that DeleteItems recycled
                                        // for this hub.
                                        deletedItems += this.DeleteItems(helpProvider, webAppHub);
                                    }
                                }

                                if (this.deleteFarmItemsCheckBox.Visible && this.deleteFarmItemsCheckBox.Checked)
                                {
                                    SPList farmHub = SettingsUtilities.GetRenmeToHelpProviderFarmHubList();

                                    if (farmHub != null)
                                    {
                                        deletedItems += this.DeleteItems(helpProvider, farmHub);
                                    }
                                }
                            }
                            catch (Exception deleteException)
                            {
                                // Items recycled before the failure stay recycled.
                                this.pageError.Text = "An error occurred deleting the copied help items: " + deleteException.Message;
                                return;
                            }

                            // Need to refresh the page now.                            
                            StringBuilder javaScriptStringBuilder = new StringBuilder();
                            // Same pattern as after a copy: an alert with the count, then
                            // navigation to settings.aspx. Example: 4 matches give "(4 items
                            // deleted)".
                            javaScriptStringBuilder.AppendFormat("alert('The delete operation completed successfullly ({0} items deleted).');", deletedItems);
                            javaScriptStringBuilder.AppendFormat("window.location.href='{0}';", SPUrlUtility.CombineUrl(this.Site.ServerRelativeUrl, GeneralUtilities.GetLayoutsFolder() + "settings.aspx"));
                            this.Page.ClientScript.RegisterStartupScript(this.GetType(), "Finished", javaScriptStringBuilder.ToString(), true);

                            return;
                        }
                    }

                    // Reached when no copy or delete ran, including when the inheritance setting
                    // didn't change.
                    SPUtility.Redirect("settings.aspx", SPRedirectFlags.Static, this.Context);
                }
                else
                {
                    // Express editions save only the basic settings and then return straight to
                    // settings.aspx.
                    SPUtility.Redirect("settings.aspx", SPRedirectFlags.Static, this.Context);
                }
            }
        }

        /// <summary>
        /// Deletes the copyable help items.
        /// </summary>
        /// <param name="localList">The local list.</param>
        /// <param name="inheritedList">The inherited list.</param>
        /// <returns>The number of items deleted.</returns>
        private int DeleteItems(SPList localList, SPList inheritedList)
        {
            // Returns 0 when either list is null or when both are the same list.
            int deletedItems = 0;

            if (localList == null || inheritedList == null)
            {
                return deletedItems;
            }

            // Comparing a list with itself would match every item that has a unique ID and recycle
            // all of them.
            if (localList.ID == inheritedList.ID)
            {
                return deletedItems;
            }

            List<int> itemsToBeDeleted = new List<int>();
            // An item is treated as copied from the hub when the hub holds an item with the same
            // RenmeToUniqueId; the value is XML-escaped before it goes into the CAML query.
            Guid uniqueIdFieldId = localList.Fields.GetFieldByInternalName("RenmeToUniqueId").Id;

            // Each local item with a non-empty unique ID runs one query against the hub list.
            // Example: 200 such items mean 200 queries.
            foreach (SPListItem item in localList.Items)
            {
                if (item[uniqueIdFieldId] != null)
                {
                    string uniqueId = item[uniqueIdFieldId].ToString();

                    if (!string.IsNullOrEmpty(uniqueId))
                    {
                        // Only the existence of a match matters, so the query stops after one row.
                        SPQuery uniqueIdQuery = new SPQuery
                        {
                            Query = string.Format("<Where><Eq><FieldRef Name='RenmeToUniqueId' /><Value Type='Text'>{0}</Value></Eq></Where>", SecurityElement.Escape(uniqueId)),
                            RowLimit = 1
                        };
                        
                        SPListItemCollection inheritedListItems = inheritedList.GetItems(uniqueIdQuery);

                        if (inheritedListItems != null)
                        {
                            if (inheritedListItems.Count > 0)
                            {
                                // The item ID is stored rather than the item, and is looked up
                                // again when it is recycled.
                                itemsToBeDeleted.Add(item.ID);
                            }
                        }
                    }
                }
            }

            // IDs are gathered first and the items are recycled afterwards, so the Items
            // collection isn't changed while the first loop enumerates it.
            foreach (int itemId in itemsToBeDeleted)
            {
                localList.Items.GetItemById(itemId).Recycle();
            }

            // The count of gathered IDs is returned. An exception while recycling goes to the
            // caller's catch, and the items already recycled stay in the recycle bin.
            return itemsToBeDeleted.Count;
        }
    }
}
