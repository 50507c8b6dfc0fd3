/*
 * Imports help items from an uploaded XML file into the site's help provider list. Page_Load
 * checks that the list exists on every request, and a custom validator accepts only an upload with
 * a legal file name ending in ".xml". When OK is clicked, the form digest and validators are
 * checked, and Import then runs inside an elevated-privileges block. Import loads the XML and
 * shows a long-operation progress page while ExportImportUtilities.Import adds or updates items.
 * It ends with a script that alerts the added and updated counts, then either closes the dialog or
 * goes to the manage-items page.
 */
using System;
using System.Linq;
using System.Security;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Xml;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Workflow;
using ZentaRel.RenmeTo.Utilities;
using System.IO;

namespace ZentaRel.RenmeTo.ApplicationPages
{
    /// <summary>
    /// The ImportRenmeToHelpItemsPageBase class.
    /// </summary>
    public class ImportRenmeToHelpItemsPageBase : LayoutsPageBase
    {
        #region Protected Properties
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
        /// The upload control; ValidateFileName checks its file name and Import reads its stream.
        /// </summary>
        protected HtmlInputFile InputFile;
        protected Literal pageError;
        /// <summary>
        /// Only overwriteYes.Checked is read, and it becomes the overwrite flag passed to
        /// ExportImportUtilities.Import.
        /// </summary>
        protected RadioButton overwriteYes;
        protected RadioButton overwriteNo;
        protected Literal invalidLicenseLiteral;
        protected PlaceHolder propertySheetPlaceHolder;
        #endregion

        #region Event Procedures
        protected void Page_Load(object sender, EventArgs e)
        {
            LicenseManagement.GetCachedLicense();

            // This check runs on postbacks too, so an OK click fails early if the provider list
            // has gone since the form was shown.
            SPSite currentSite = SPContext.Current.Site;

            SPList renmeToHelpProviderList = SettingsUtilities.GetRenmeToHelpProviderList(currentSite);

            // Check whether the provider list exists for current site.
            if (renmeToHelpProviderList == null)
            {
                throw new SPException(GeneralUtilities.GetResourceString("ImportRenmeToHelpItems_ProviderFeatureNotActivatedError"));
            }
        }
        #endregion

        /// <summary>
        /// Server-side check for the upload. The extension test ignores case, so "Items.XML" passes
        /// and "items.xml.txt" fails; a name that passes must then be a legal SharePoint file name.
        /// </summary>
        protected void ValidateFileName(object source, ServerValidateEventArgs args)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }

            if (args == null)
            {
                throw new ArgumentNullException("args");
            }

            CustomValidator validator = (CustomValidator)source;

            // ControlToValidate holds a control ID, so the validator's FindControl looks it up in
            // the validator's own naming container.
            HtmlInputFile inputFile = (HtmlInputFile)validator.FindControl(validator.ControlToValidate);
            // FileInfo.Name keeps only the final part of whatever name the browser sent, so any
            // directory part is left out of the legality check.
            FileInfo fileInfo = new FileInfo(inputFile.PostedFile.FileName);

            args.IsValid = true;
            if (!fileInfo.Extension.Equals(".xml", StringComparison.OrdinalIgnoreCase))
            {
                args.IsValid = false;
                return;
            }

            // Check that the file name is legal.
            if (!SPUrlUtility.IsLegalFileName(fileInfo.Name))
            {
                args.IsValid = false;
            }
        }

        protected void ImportOkButtonClick(object sender, EventArgs args)
        {
            if (!SPUtility.ValidateFormDigest() || !Page.IsPostBack)
            {
                //The security validation for this page is invalid.
                throw new System.Security.SecurityException("The security validation for the page has failed."); 
            }

            if (IsValid)
            {
                // Import is passed as the delegate for the elevated block, so its list lookup and
                // item writes run with the application pool identity.
                SPSecurity.RunWithElevatedPrivileges(Import);
            }
        }

        private void Import()
        {
            try
            {
                SPSite currentSite = SPContext.Current.Site;
                SPList renmeToHelpProviderList = SettingsUtilities.GetRenmeToHelpProviderList(currentSite);
                if (renmeToHelpProviderList == null)
                {
                    //The provider list cannot be found.
                    throw new SPException(GeneralUtilities.GetResourceString("ImportRenmeToHelpItems_ProviderFeatureNotActivatedError"));
                }

                XmlDocument helpItemsDoc = new XmlDocument();
                // With no resolver, loading the uploaded XML does not fetch external DTDs or
                // entities.
                helpItemsDoc.XmlResolver = null;
                helpItemsDoc.Load(this.InputFile.PostedFile.InputStream);

                bool isOverwrite = this.overwriteYes.Checked;

                int addedCount;
                int updatedCount;

                // Begin sends a progress page to the browser; from then on, the response can only
                // be finished through EndScript, and the using block disposes the operation.
                using (SPLongOperation operation = new SPLongOperation(Page))
                {
                    operation.LeadingHTML = "Importing help items...";
                    operation.Begin();
                    try
                    {
                        // The out counts are only read after a successful import, to fill the
                        // success message.
                        ExportImportUtilities.Import(renmeToHelpProviderList, helpItemsDoc, isOverwrite, SPContext.Current.Site, out addedCount, out updatedCount);
                    }
                    catch (Exception ex)
                    {
                        // The progress page has been sent, so the page error literal would never
                        // reach the browser: the message is shown and the form opened again.
                        operation.EndScript(String.Format("alert('{0}');window.location.href='{1}';", SPHttpUtility.EcmaScriptStringLiteralEncode(ex.Message), SPHttpUtility.EcmaScriptStringLiteralEncode(Request.RawUrl)));
                        return;
                    }
                    StringBuilder sb = new StringBuilder();
                    sb.Append("alert('");
                    // The resource string is used as a format with the added count as {0} and the
                    // updated count as {1}.
                    sb.AppendFormat(GeneralUtilities.GetResourceString("ImportRenmeToHelpItems_ImportSuccessfulMessage"), addedCount, updatedCount);
                    sb.Append("');");
                    // Inside a dialog, the popup is committed; on a full page, the browser is sent
                    // to the manage-items page instead.
                    if (IsDialogMode)
                    {
                        sb.Append("window.frameElement.commitPopup();");
                    }
                    else
                    {
                        // The target URL is built from the current site's server-relative URL plus
                        // the layouts folder path, so it stays within this site.
                        sb.AppendFormat("window.location.href='{0}';", SPUrlUtility.CombineUrl(Site.ServerRelativeUrl, GeneralUtilities.GetLayoutsFolder() + "ZentaRel.RenmeTo/ManageRenmeToHelpItems.aspx"));
                    }
                    operation.EndScript(sb.ToString());
                }
            }
            catch (Exception ex)
            {
                // A failure before the import begins, a missing list or a bad XML file included,
                // ends up in the page error literal instead of an error page.
                this.pageError.Text = SPHttpUtility.NoEncode(ex.Message);
            }

        }
    }
}
