/*
 * Sends the chosen help items from the provider list to the browser as a downloadable XML or CSV
 * file instead of rendering a page. OnLoad adds a framing control and then runs Export with
 * elevated privileges. Export reads the format from the Format query parameter, falling back to
 * XML, and passes the Locales parameter and the IDs from GetSelectedItems to the export utilities.
 * It then replaces the response body with the file, sets download headers through
 * AddContentDispositionHeader, and ends the request.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using ZentaRel.RenmeTo.Utilities;
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.Utilities;

namespace ZentaRel.RenmeTo.ApplicationPages
{
    /// <summary>
    /// Code-behind Class for the DownloadRenmeToHelpItems.aspx page.
    /// </summary>
    public class DownloadRenmeToHelpItemsPageBase : LayoutsPageBase
    {
        protected override bool RequireSiteAdministrator
        {
            get { return true; }
        }

        protected override void OnLoad(EventArgs e)
        {
            Controls.Add(new AllowFraming());            
            // Export runs as the application pool identity, so reading the list does not depend on
            // the current user's permissions beyond the site administrator check.
            SPSecurity.RunWithElevatedPrivileges(this.Export);
        }

        /// <summary>
        /// Gets the selected items.
        /// </summary>
        /// <returns></returns>
        public List<int> GetSelectedItems()
        {
            List<int> items = new List<int>();

            if (!string.IsNullOrEmpty(Request.QueryString["itemIds"]))
            {
                string compoundEncodedItemIds = Request.QueryString["itemIds"];

                int itemId;

                // Entries that are not integers are skipped without error, and duplicates are
                // kept; for example "3,x,,5,5" gives [3, 5, 5].
                foreach (string encodedItemId in compoundEncodedItemIds.Split(','))
                {
                    if (int.TryParse(encodedItemId, out itemId))
                    {
                        items.Add(itemId);
                    }
                }
            }

            return items;
        }

        /// <summary>
        /// Exports the selected RenmeTo Help items as an XML or CSV file to the user's browser.
        /// </summary>
        private void Export()
        {
            SPList helpItemsList = SettingsUtilities.GetRenmeToHelpProviderList(this.Site);

            if (helpItemsList == null)
            {
                throw new SPException(GeneralUtilities.GetResourceString("ExportRenmeToHelpItems_ProviderFeatureNotActivatedError"));
            }
            else
            {
                ExportImportUtilities.ExportFormat exportFormat = ExportImportUtilities.ExportFormat.XML;
                
                if (!String.IsNullOrEmpty(Request.QueryString["Format"]))
                {
                    string requestedFormat = Request.QueryString["Format"];

                    try
                    {
                        // Enum.Parse here is case-sensitive and also accepts numeric strings; if
                        // parsing fails, XML stays selected, and any other parsed value takes the
                        // CSV branch.
                        exportFormat = (ExportImportUtilities.ExportFormat)Enum.Parse(typeof(ExportImportUtilities.ExportFormat), requestedFormat);
                    }
                    catch { }
                }

                string fileContents = null;

                if (exportFormat == ExportImportUtilities.ExportFormat.XML)
                {
                    System.Xml.XmlDocument doc = ExportImportUtilities.ExportAsXml(helpItemsList, Request["Locales"], this.GetSelectedItems());
                    fileContents = doc.OuterXml;
                    // Clearing discards any output buffered so far, so only the file contents
                    // reach the client.
                    Response.Clear();
                    Response.ContentType = "application/xml";
                    AddContentDispositionHeader("RenmeToHelpItems.xml");
                }
                else
                {
                    fileContents = ExportImportUtilities.ExportAsCsv(helpItemsList, Request["Locales"], this.GetSelectedItems());
                    Response.Clear();
                    Response.ContentType = "application/csv";
                    AddContentDispositionHeader("RenmeToHelpItems.csv");
                }
                
                Response.Write(fileContents);
                // Ending the response stops further processing, so the page's own markup is not
                // appended to the file.
                Response.End();
            }
        }

        private void AddContentDispositionHeader(string fileName)
        {
            // These headers stop the browser from guessing the content type or opening the file in
            // place, and the filename is encoded for safe use in the header.
            Response.AppendHeader("X-Content-Type-Options", "nosniff");
            Response.AppendHeader("X-Download-Options", "noopen");
            Response.AppendHeader("Content-Disposition", "attachment;filename=\"" + SPHttpUtility.UrlEncodeFilenameForHttpHeader(fileName) + "\"");
        }
    }
}
