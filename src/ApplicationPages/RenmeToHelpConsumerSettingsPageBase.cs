/*
 * A settings page where a site collection administrator turns inline help on or off for the site
 * collection. On the first load, the checkbox shows the stored setting. It is disabled when the
 * web application hub disables inline help, or else when the farm hub does. An invalid license
 * hides the form and shows an error. The OK button validates the form digest, refuses to save when
 * the checkbox is disabled, then stores the value and redirects to settings.aspx.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using ZentaRel.RenmeTo.Data;
using ZentaRel.RenmeTo.Utilities;
using System;
using System.Security;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace ZentaRel.RenmeTo.ApplicationPages
{
    public class RenmeToHelpConsumerSettingsPageBase : LayoutsPageBase
    {
        protected CheckBox selectorsEnabledCheckBox;
        protected Literal pageError;
        protected PlaceHolder propertySheetPlaceHolder;
        protected Literal invalidLicenseLiteral;

        /// <summary>
        /// Users must be site collection administrators and must also hold ManageLists.
        /// </summary>
        protected override bool RequireSiteAdministrator
        {
            get
            {
                return true;
            }
        }

        protected override SPBasePermissions RightsRequired
        {
            get
            {
                return SPBasePermissions.ManageLists;
            }
        }

        /// <summary>
        /// Adds a ScriptManager at the front of the form only when the page has none, because only
        /// one ScriptManager is allowed per page.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            if (ScriptManager.GetCurrent(Page) == null)
            {
                Page.Form.Controls.AddAt(0, new ScriptManager());
            }
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            var license = LicenseManagement.GetCachedLicense();
            if (LicenseManagement.IsLicenseValid(license) == false)
            {
                propertySheetPlaceHolder.Visible = false;
                pageError.Visible = true;
                pageError.Text = GeneralUtilities.GetResourceString("License_GenericInvalid");
                return;
            }

            // Only the first load sets the controls, so a postback keeps the checkbox state the
            // user submitted.
            if (Page.IsPostBack == false)
            {
                selectorsEnabledCheckBox.Checked = SettingsUtilities.GetIsInlineHelpEnabledSetting(Site);

                // Stays true when no hub list is found, so a missing hub never disables the
                // checkbox.
                var inlineHelpEnabled = true;
                var webAppHelpHub = SettingsUtilities.GetRenmeToHelpProviderWebApplicationHubList(SPContext.Current.Site);
                if (webAppHelpHub != null)
                {
                    inlineHelpEnabled = SettingsUtilities.GetHelpProviderListInlineHelpEnabledSetting(webAppHelpHub);
                }

                if (inlineHelpEnabled == false)
                {
                    selectorsEnabledCheckBox.Enabled = false;
                    selectorsEnabledCheckBox.ToolTip = "The Inline Help Setting is currently disabled at the Web Application Hub and cannot be changed here.";
                    // Returns here so the farm hub is checked only when the web application hub
                    // allows inline help.
                    return;
                }

                var farmHelpHub = SettingsUtilities.GetRenmeToHelpProviderFarmHubList();
                if (farmHelpHub != null)
                {
                    inlineHelpEnabled = SettingsUtilities.GetHelpProviderListInlineHelpEnabledSetting(farmHelpHub);
                }

                if (inlineHelpEnabled == false)
                {
                    selectorsEnabledCheckBox.Enabled = false;
                    selectorsEnabledCheckBox.ToolTip = "The Inline Help Setting is currently disabled at the Farm Hub and cannot be changed here.";
                }
            }
        }

        protected void CancelButtonClick(object sender, EventArgs args)
        {
            SPUtility.Redirect("settings.aspx", SPRedirectFlags.CheckUrl | SPRedirectFlags.Static, Context);
        }

        protected void OkayButtonClick(object sender, EventArgs args)
        {
            var license = LicenseManagement.GetCachedLicense();

            // The form digest is checked before anything is saved, and a request that is not a
            // postback is rejected in the same way.
            if (SPUtility.ValidateFormDigest() == false || Page.IsPostBack == false)
            {
                throw new SecurityException("The security validation for the page has failed.");
            }

            // Uses the disabled state set during the first load to refuse changes that a hub has
            // blocked.
            if (selectorsEnabledCheckBox.Enabled == false)
            {
                pageError.Text = "The Inline Help Feature is currently disabled at either the Web Application level or the Farm level and cannot be changed here.";
                return;
            }

            if (Page.IsValid)
            {
                var isEnabled = selectorsEnabledCheckBox.Checked;

                try
                {
                    SettingsUtilities.SetIsInlineHelpEnabledSetting(Site, isEnabled);
                }
                catch (Exception ex)
                {
                    // The save failure message is shown on the page and there is no redirect, so
                    // the user stays on the form.
                    pageError.Text = "An error occurred saving the settings: " + ex.Message;
                    return;
                }

                // The redirect to settings.aspx happens only after a successful save.
                SPUtility.Redirect("settings.aspx", SPRedirectFlags.CheckUrl | SPRedirectFlags.Static, Context);
            }
        }
    }
}
