using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using System.Web.UI;
using System.Web.UI.WebControls;
using ZentaRel.RenmeTo.Utilities;
using System.Xml;
using Microsoft.SharePoint.Utilities;
using System.Security;
using System.Globalization;

namespace ZentaRel.RenmeTo.ApplicationPages
{
    /// <summary>
    /// Code-behind Class for the CopyRenmeToHelpItemsLocale.aspx page.
    /// </summary>
    public class CopyRenmeToHelpItemsLocalePageBase : LayoutsPageBase
    {
        protected CheckBoxList localesCheckBoxList;
        protected System.Web.UI.WebControls.Literal pageError;

        protected RadioButton overwriteYes;
        protected RadioButton overwriteNo;

        /// <summary>
        /// The literal control holding the invalid license message.
        /// </summary>
        protected System.Web.UI.WebControls.Literal invalidLicenseLiteral;

        /// <summary>
        /// The property sheet placeholder (where additional custom markup will be injected).
        /// </summary>
        protected PlaceHolder propertySheetPlaceHolder;

        protected override bool RequireSiteAdministrator
        {
            get { return true; }
        }

        protected override SPBasePermissions RightsRequired
        {
            get { return SPBasePermissions.ManageLists; }
        }

        /// <summary>
        /// The URL, relative to the layouts folder, of the page to redirect to when this page is in page mode.
        /// </summary>
        protected string RedirectUrl
        {
            // Used only when the page is not opened as a dialog.
            get { return "ZentaRel.RenmeTo/ManageRenmeToHelpItems.aspx"; }
        }

        /// <summary>
        /// Handles Page Load event
        /// </summary>
        /// <param name="sender"> The event sender.
        /// </param>
        /// <param name="e">
        /// Arguments to this event.
        /// </param>
        protected void Page_Load(object sender, EventArgs e)
        {
            // validate license
            LicenseManagement.GetCachedLicense();

            // Read on every request, including the copy postback, so a request without ids fails
            // before anything else is done.
            List<int> itemIds = GetSelectedItems();

            if (itemIds.Count == 0)
            {
                throw new SPException("No items were selected for copying.");
            }

            if (Page.IsPostBack == false)
            {
                // validate that the RenmeTo Help provider list exists in this site
                SPList providerList = SettingsUtilities.GetRenmeToHelpProviderList(SPContext.Current.Site);

                if (providerList == null)
                {
                    throw new SPException(GeneralUtilities.GetResourceString("ExportRenmeToHelpItems_ProviderFeatureNotActivatedError"));
                }

                PopulateLocales();
            }
        }

        /// <summary>
        /// Populates the locales checkbox list.
        /// </summary>
        private void PopulateLocales()
        {
            int sourceLocale = this.GetSourceLocale();

            if (sourceLocale != 0)
            {
                localesCheckBoxList.Items.Add(new ListItem(GeneralUtilities.GetResourceString("Locale_DefaultLabel"), ""));
            }

            foreach (SPLanguage lang in GeneralUtilities.GetGlobalInstalledLanguages())
            {
                if (lang.LCID != sourceLocale)
                {
                    localesCheckBoxList.Items.Add(new ListItem(String.Format("{0} ({1})", lang.DisplayName, lang.LCID), lang.LCID.ToString(CultureInfo.InvariantCulture)));
                }
            }
        }

        /// <summary>
        /// Gets the selected source locale interpreting the query string param.
        /// </summary>
        /// <returns>The source locale id (LCID).</returns>
        private int GetSourceLocale()
        {
            // A missing parameter or "default" means the default locale, returned as 0; any other
            // non-number is rejected.
            int locale = 0;
            string localeParam = Request["locale"];

            if (string.IsNullOrEmpty(localeParam) || localeParam.ToLower() == "default")
            {
                return locale;
            }

            if (int.TryParse(localeParam, out locale))
            {
                return locale;
            }

            throw new SPException("An invalid locale was provided: " + localeParam);
        }

        /// <summary>
        /// Gets the selected items as a list of int items.
        /// </summary>
        /// <returns>A list of selected items as ints (list item IDs).</returns>
        private List<int> GetSelectedItems()
        {
            List<int> ids = new List<int>();
            string itemIdsParam = Request["ids"];

            if (string.IsNullOrEmpty(itemIdsParam) || itemIdsParam == ",")
            {
                return ids;
            }

            string[] itemIds = itemIdsParam.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);

            int itemId;
            foreach (string item in itemIds)
            {
                itemId = int.Parse(item);
                if (!ids.Contains(itemId))
                {
                    ids.Add(itemId);
                }
            }

            return ids;
        }

        /// <summary>
        /// Handles the Click event of the CopyOkButton control.
        /// </summary>
        /// <param name="sender">The event sender.</param>
        /// <param name="args">Arguments to this event.</param>
        protected void CopyOkButtonClick(object sender, EventArgs args)
        {
            // Rejects requests without a valid form digest, and any call outside a postback,
            // before any list item is written.
            if (SPUtility.ValidateFormDigest() == false || this.Page.IsPostBack == false)
            {
                throw new SecurityException("The security validation for the page has failed.");
            }

            // Proceed with copy
            if (IsValid)
            {
                bool itemSelected = this.localesCheckBoxList.Items.Cast<ListItem>().Any(item => item.Selected);

                if (!itemSelected)
                {
                    pageError.Text = GeneralUtilities.GetResourceString("CopyRenmeToHelpItemsLocale_AtLeastOneLocaleRequiredError");
                    return;
                }

                // The copy can take long, so SharePoint's processing page is shown until End or
                // EndScript sends the result.
                using (SPLongOperation longOperation = new SPLongOperation(this.Page))
                {
                    // show processing page
                    longOperation.Begin();

                    // server logic...
                    List<int> copyToLocales = new List<int>();

                    foreach (ListItem item in localesCheckBoxList.Items)
                    {
                        if (item.Selected)
                        {
                            // The empty value is the default locale entry and maps to 0, matching
                            // the value GetSourceLocale uses for it.
                            if (item.Value == "")
                            {
                                copyToLocales.Add(0);
                            }
                            else
                            {
                                copyToLocales.Add(int.Parse(item.Value));
                            }
                        }
                    }

                    foreach (int itemId in GetSelectedItems())
                    {
                        this.CopyItem(itemId, copyToLocales);
                    }
                    
                    if (IsDialogMode)
                    {
                        longOperation.EndScript("window.frameElement.commitPopup();");
                    }
                    else
                    {
                        longOperation.End(RedirectUrl, SPRedirectFlags.RelativeToLayoutsPage | SPRedirectFlags.CheckUrl | SPRedirectFlags.UseSource, Context, null);
                    }
                }
            }
        }

        /// <summary>
        /// Copies the XML items in the XML document for a RenmeTo Help item.
        /// </summary>
        /// <param name="listItemId">The list item id.</param>
        /// <param name="copyToLocales">The list of locales to copy to (LCID as int).</param>
        private void CopyItem(int listItemId, List<int> copyToLocales)
        {
            SPList helpItemsList = SettingsUtilities.GetRenmeToHelpProviderList(SPContext.Current.Site);

            if (helpItemsList == null)
            {
                return;
            }

            SPListItem itemToBeUpdated;

            try
            {
                itemToBeUpdated = helpItemsList.GetItemById(listItemId);
            }
            catch (ArgumentException ex)
            {
                throw new InvalidOperationException("The specified list item was not found.", ex);
            }

            // With overwrite off, a target locale that already has an Item is skipped and keeps
            // its content.
            bool overwrite = overwriteYes.Checked;
            
            if (itemToBeUpdated[itemToBeUpdated.Fields.GetFieldByInternalName("RenmeToXml").Id] != null)
            {
                string renmeToXml = itemToBeUpdated[itemToBeUpdated.Fields.GetFieldByInternalName("RenmeToXml").Id].ToString();

                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(renmeToXml);

                // the item is only saved when a change was actually made to the XML document,
                // in other words, when a locale item was copied.
                bool copyMade = false;

                // The default locale is stored as an empty Locale attribute, so 0 is matched as
                // Locale=''.
                string localeString = GetSourceLocale().ToString();
                
                if (localeString == "0" || localeString.ToLower() == "default" || localeString.ToLower() == GeneralUtilities.GetResourceString("Locale_DefaultLabel").ToLower())
                    localeString = "";

                XmlElement sourceItem = xmlDoc.SelectSingleNode(string.Format("//Item[@Locale='{0}']", localeString)) as XmlElement;

                if (sourceItem != null)
                {
                    foreach (int copyToLocale in copyToLocales)
                    {
                        XmlElement updatedItem;
                        localeString = copyToLocale.ToString();

                        if (localeString == "0" || localeString.ToLower() == "default" || localeString.ToLower() == GeneralUtilities.GetResourceString("Locale_DefaultLabel").ToLower())
                            localeString = "";

                        updatedItem = xmlDoc.SelectSingleNode(string.Format("//Item[@Locale='{0}']", localeString)) as XmlElement;

                        if (updatedItem != null)
                        {
                            if (overwrite == false)
                                continue;
                        }
                        else
                        {
                            updatedItem = xmlDoc.CreateElement("Item");

                            XmlNode itemsNode = xmlDoc.SelectSingleNode("//Items");
                            itemsNode.AppendChild(updatedItem);
                        }

                        // Existing attributes of the target that the source lacks are kept; only
                        // the Locale attribute is set back to the target afterwards.
                        foreach (XmlAttribute attribute in sourceItem.Attributes)
                        {
                            updatedItem.SetAttribute(attribute.Name, attribute.Value);
                        }

                        updatedItem.SetAttribute("Locale", localeString);

                        copyMade = true;
                    }
                }

                // Writing back only after a change avoids a new item version when every target was
                // skipped or the source locale was missing.
                if (copyMade)
                {
                    itemToBeUpdated[itemToBeUpdated.Fields.GetFieldByInternalName("RenmeToXml").Id] = xmlDoc.OuterXml;
                    itemToBeUpdated.Update();
                }
            }
        }
    }
}
