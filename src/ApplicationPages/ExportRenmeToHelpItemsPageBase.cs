/*
 * Lets a site administrator choose locales and an output format for exporting help items from the
 * site's help provider list, then opens a separate download page that does the actual export. On
 * the first request, Page_Load stops with an error if the provider list is missing, reports how
 * many item IDs arrived in the "itemIds" query value, and fills the locale checkbox list. When OK
 * is clicked, the handler checks the form digest and that some locale was picked, then builds a
 * DownloadRenmeToHelpItems.aspx URL from the locales, the same parsed item IDs and the format. It
 * emits a startup script that opens that URL and closes the hosting dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using ZentaRel.RenmeTo.Utilities;
using System.Globalization;

namespace ZentaRel.RenmeTo.ApplicationPages
{
    /// <summary>
    /// The ExportRenmeToHelpItemsPageBase class.
    /// </summary>
    public class ExportRenmeToHelpItemsPageBase : LayoutsPageBase
    {

        #region Protected Properties

        /// <summary>
        /// LayoutsPageBase reads this and RightsRequired before the page runs, so only site
        /// collection administrators who also hold ManagePermissions reach the handlers below.
        /// </summary>
        protected override bool RequireSiteAdministrator
        {
            get { return true; }
        }

        protected override SPBasePermissions RightsRequired
        {
            get { return SPBasePermissions.ManagePermissions; }
        }

        #endregion

        #region Protected Fields

        /// <summary>
        /// When checked, it overrides the individual locale choices, and the Locales query value is
        /// left empty.
        /// </summary>
        protected CheckBox allLocalesCheckBox;
        protected CheckBoxList localesCheckBoxList;
        protected Literal pageError;
        protected Literal invalidLicenseLiteral;
        protected PlaceHolder propertySheetPlaceHolder;
        protected Label exportItemsMessageLabel;
        protected PlaceHolder exportItemsMessagePlaceHolder;
        protected DropDownList exportFormatDropDownList;

        #endregion

        #region Event Procedures

        protected void Page_Load(object sender, EventArgs e)
        {
            LicenseManagement.GetCachedLicense();


            // The locale list is filled only on the first request; with view state on, a postback
            // restores the items, and filling it again would add every entry a second time.
            if (!IsPostBack)
            {
                SPSite currentSite = SPContext.Current.Site;

                SPList renmeToHelpProviderList = SettingsUtilities.GetRenmeToHelpProviderList(currentSite);

                // Check whether the provider list exists for current site.
                if (renmeToHelpProviderList == null)
                {
                    throw new SPException(GeneralUtilities.GetResourceString("ExportRenmeToHelpItems_ProviderFeatureNotActivatedError"));
                }
                // For example, "?itemIds=3,7,x" gives two IDs, so the label reads "You have
                // selected to export 2 items."; with no valid IDs, the message placeholder stays
                // hidden.
                List<int> selectedItems = GetSelectedItems();

                if (selectedItems.Count > 0)
                {
                    exportItemsMessagePlaceHolder.Visible = true;
                    exportItemsMessageLabel.Text = string.Format("You have selected to export {0} items.", selectedItems.Count);
                }

                PopulateLocales();
            }
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Splits the "itemIds" query value on commas and keeps each piece that parses as an Int32,
        /// in order, skipping the rest: "4,,9,abc" gives [4, 9] and "5,5" gives [5, 5]. A missing
        /// or empty value gives an empty list, never null. Both the load and the OK handler call
        /// it, so the IDs are always read from the query string rather than kept in page state.
        /// </summary>
        public List<int> GetSelectedItems()
        {
            List<int> selectedItems = new List<int>();
            if (!string.IsNullOrEmpty(Request.QueryString["itemIds"]))
            {
                string itemIds = Request.QueryString["itemIds"];
                int id;
                foreach (string sid in itemIds.Split(new char[] { ',' }))
                {
                    if (Int32.TryParse(sid, out id))
                    {
                        selectedItems.Add(id);
                    }
                }
            }
            return selectedItems;
        }
        #endregion

        #region Private Methods
        private void PopulateLocales()
        {
            // The default locale is marked by an empty value, which ExportOkButtonClick turns into
            // the word "Default" in the download URL.
            this.localesCheckBoxList.Items.Add(new ListItem(GeneralUtilities.GetResourceString("Locale_DefaultLabel"), String.Empty));
            
            foreach (SPLanguage language in GeneralUtilities.GetGlobalInstalledLanguages())
            {
                // The value is the LCID formatted with the invariant culture, so 1033 is always
                // posted back as "1033" whatever the thread culture is.
                this.localesCheckBoxList.Items.Add(new ListItem(language.DisplayName + " (" + language.LCID + ")", language.LCID.ToString(CultureInfo.InvariantCulture)));
            }
        }
        #endregion

        #region Protected Methods
        /// <summary>
        /// Disabling the list only changes what the user can do; the OK handler ignores the
        /// individual boxes whenever allLocalesCheckBox is checked.
        /// </summary>
        protected void AllLocalesCheckBoxCheckedChanged(object sender, EventArgs e)
        {
            this.localesCheckBoxList.Enabled = !this.allLocalesCheckBox.Checked;
        }
        #endregion
        
        #region Event Handlers


        protected void ExportOkButtonClick(object sender, EventArgs args)
        {
            // The IsPostBack test stops the handler from running outside a real form post, in
            // addition to the form digest check.
            if (!SPUtility.ValidateFormDigest() || !Page.IsPostBack)
            {
                // The security validation for this page is invalid.
                throw new System.Security.SecurityException("The security validation for the page has failed."); 
            }

            
            // IsValid is the combined result of the page's validators; when it is false, nothing
            // is shown beyond the validators' own messages.
            if (IsValid)
            {
                bool localeChosen = this.allLocalesCheckBox.Checked;
                
                if (!localeChosen)
                {
                    // Besides "all locales", a single selected locale is enough to go on.
                    if (this.localesCheckBoxList.Items.Cast<ListItem>().Any(item => item.Selected))
                    {
                        localeChosen = true;
                    }
                }

                if (!localeChosen)
                {
                    this.pageError.Text = GeneralUtilities.GetResourceString("ExportRenmeToHelpItems_AtLeastOneLocaleRequiredError");
                    return;
                }

                // With all locales checked, Locales stays empty, so the URL looks like
                // "DownloadRenmeToHelpItems.aspx?Locales=&Format=..."; the relative path is
                // resolved against this page's folder.
                string downloadUrl = "DownloadRenmeToHelpItems.aspx?Locales=";
                if (!this.allLocalesCheckBox.Checked)
                {
                    string locales = "";
                    foreach (ListItem item in this.localesCheckBoxList.Items)
                    {
                        if (item.Selected)
                        {
                            if (item.Value == "")
                            {
                                locales += "Default,";
                            }
                            else
                            {
                                locales += item.Value + ",";
                            }
                           
                        }
                    }
                    // Drops the last comma: choosing the default entry and 1033 gives
                    // "Default,1033", which UrlEncode turns into "Default%2c1033".
                    locales = locales.TrimEnd(new char[] { ',' });
                    downloadUrl += HttpUtility.UrlEncode(locales);
                }

                List<int> selectedItems = GetSelectedItems();
                if (selectedItems.Count > 0)
                {
                    // Only IDs that parsed as integers are joined again, so "3,x,7" in the query
                    // becomes "&itemIds=3,7".
                    downloadUrl = downloadUrl + "&itemIds=" + String.Join(",", selectedItems.Select(x => x.ToString()).ToArray());
                }


                downloadUrl = downloadUrl + "&Format=" + exportFormatDropDownList.SelectedValue;

                StringBuilder sb = new StringBuilder();
                // The download opens in a tiny separate window, and commitPopup then closes the
                // SharePoint modal dialog that hosts this page through its frameElement.
                sb.AppendFormat("window.open('{0}', '_blank', 'width=100, height=100, location=no, resizable=no, scrollbars=no, status=no, toolbar=no, top=0, left=0');", downloadUrl);
                sb.Append("window.frameElement.commitPopup();");
                // Passing true wraps the script in script tags, so it runs when the posted-back
                // page loads in the browser.
                Page.ClientScript.RegisterStartupScript(GetType(), "Redirect", sb.ToString(), true);
            }
        }
        
        #endregion  
    }
}
