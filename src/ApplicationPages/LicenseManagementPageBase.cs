/*
 * A Central Administration operations page for viewing and replacing the product license key. On
 * the first request, it shows the stored license and first installs a default trial key if none is
 * stored; every request sets the page's labels and titles from resources. ValidateLicenseKey is
 * the custom validator: it strips whitespace, tries to build a license from the key and, if checks
 * fail, lists each failed check in the validator message. BtnOk_Click validates, saves the key,
 * reloads it, submits details for non-trial licenses, refreshes the display and shows a status
 * message.
 */
using System;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.ApplicationPages;
using Microsoft.SharePoint.Utilities;
using ZentaRel.RenmeTo.Utilities;

namespace ZentaRel.RenmeTo.ApplicationPages
{
    /// <summary>
    /// The LicenseManagementPageBase class - used by the license page
    /// </summary>
    public class LicenseManagementPageBase : OperationsPage
    {
        #region Protected Fields
        /// <summary>
        /// Read both by ValidateLicenseKey and by BtnOk_Click, which cleans the text in different
        /// ways before use.
        /// </summary>
        protected TextBox licenseKeyTextBox;
        /// <summary>
        /// Its ErrorMessage is rewritten on every validation with the HTML-encoded reasons.
        /// </summary>
        protected CustomValidator licenseKeyValidator;
        protected Literal currentLicenseLabel;
        protected Microsoft.SharePoint.WebControls.InputFormSection currentLicenseFormSection;
        protected Microsoft.SharePoint.WebControls.InputFormSection licenseKeyFormSection;
        protected Literal enterLicenseKeyDescription;
        protected Microsoft.SharePoint.WebControls.InputFormControl licenseKeyFormControl;
        protected Microsoft.SharePoint.WebControls.InputFormRequiredFieldValidator keyRequiredValidator;
        protected Microsoft.SharePoint.WebControls.EncodedLiteral pageTitleLiteral;
        protected Microsoft.SharePoint.WebControls.EncodedLiteral pageTitleInTitleAreaLiteral;
        protected Microsoft.SharePoint.WebControls.EncodedLiteral pageDescriptionLiteral;
        #endregion Protected Fields

        #region Protected Methods
        protected void Page_Load(object sender, EventArgs e)
        {
            if (!IsPostBack)
            {
                // A null result means no license is stored yet, so a trial key is set and its
                // license is shown instead.
                Data.License license = LicenseManagement.GetLicense();
                if (license == null)
                {
                    license = LicenseManagement.SetDefaultTrialKey();
                }
                currentLicenseLabel.Text = LicenseManagement.GetLicenseInfo(license, true);
            }

            // These texts are set on every request, postbacks included, rather than only on the
            // first load.
            currentLicenseFormSection.Title = GeneralUtilities.GetResourceString("ManageRenmeToLicense_CurrentLicense");
            licenseKeyFormSection.Title = GeneralUtilities.GetResourceString("ManageRenmeToLicense_EnterLicenseKeyLabel");

            enterLicenseKeyDescription.Text = GeneralUtilities.GetResourceString("ManageRenmeToLicense_EnterLicenseKeyDescription");

            licenseKeyFormControl.LabelText = GeneralUtilities.GetResourceString("ManageRenmeToLicense_EnterLicenseKeyTextBox_Title");
            // The tooltip reuses the label text without trailing colons; TrimEnd removes all of
            // them, so "License key::" becomes "License key".
            licenseKeyTextBox.Attributes["title"] = GeneralUtilities.GetResourceString("ManageRenmeToLicense_EnterLicenseKeyTextBox_Title").TrimEnd(new char[] { ':' });
            keyRequiredValidator.ErrorMessage = GeneralUtilities.GetResourceString("ManageRenmeToLicense_EnterLicenseKeyTextBox_NoKey");

            pageTitleLiteral.Text =  GeneralUtilities.GetResourceString("ManageRenmeToLicense_PageTitle");
            pageTitleInTitleAreaLiteral.Text = GeneralUtilities.GetResourceString("ManageRenmeToLicense_PageTitle");
            pageDescriptionLiteral.Text = GeneralUtilities.GetResourceString("ManageRenmeToLicense_PageDescription");
        }



        /// <summary>
        /// Gives the user a reason for each rejection: an empty key, a key that cannot be loaded,
        /// or a loaded license that fails one or more checks.
        /// </summary>
        protected void ValidateLicenseKey(object sender, ServerValidateEventArgs e)
        {
            if (e == null)
            {
                throw new ArgumentException("e");
                
            }

            string error = string.Empty;
            // Every space, tab and line break is removed, not just the outer ones, so a key pasted
            // as "AB CD\r\nEF\t" is tested as "ABCDEF".
            string trimmedKey = licenseKeyTextBox.Text.Trim().Replace("\r\n", "").Replace("\n", "").Replace("\r", "").Replace("\t", "").Replace(" ", "");
            bool valid = true;

            if (string.IsNullOrEmpty(trimmedKey))
            {
                valid = false;
                error = GeneralUtilities.GetResourceString("ManageRenmeToLicense_EnterLicenseKeyTextBox_NoKey");
            }
            else
            {
                // The key is loaded without storing anything; a key that does not load leaves
                // license null, which is reported separately from a license that fails the checks.
                Data.License license = null;
                // Only SPException is swallowed here; any other exception from the constructor
                // propagates out of the validator.
                try { license = new Data.License(trimmedKey, true); } catch (SPException) { }
                if(license == null)
                {
                    valid = false;
                    error = GeneralUtilities.GetResourceString("ManageRenmeToLicense_EnterLicenseKeyTextBox_InvalidKey");
                }
                else
                {
                    // IsLicenseValid gives the verdict, and the four checks below only add detail:
                    // an expired license on the wrong servers gives the general text followed by
                    // the expiry and servers texts, each ending in a space.
                    valid = LicenseManagement.IsLicenseValid(license);
                    if (!valid)
                    {
                        // If IsLicenseValid fails but none of the four checks does, the message is
                        // the general invalid-license text alone.
                        error = GeneralUtilities.GetResourceString("ManageRenmeToLicense_EnterLicenseKeyTextBox_InvalidLicenseInfo") + " ";
                        if (!LicenseManagement.IsSharePointVersionValid(license))
                        {
                            error += GeneralUtilities.GetResourceString("ManageRenmeToLicense_EnterLicenseKeyTextBox_InvalidSharePointVersion") + " ";
                        }
                        if (!LicenseManagement.IsVersionValid(license))
                        {
                            error += GeneralUtilities.GetResourceString("ManageRenmeToLicense_EnterLicenseKeyTextBox_InvalidVersion") + " ";
                        }
                        if (!LicenseManagement.IsNotExpired(license))
                        {
                            error += GeneralUtilities.GetResourceString("ManageRenmeToLicense_EnterLicenseKeyTextBox_ExpiredKey") + " ";
                        }
                        if (!LicenseManagement.IsServersValid(license))
                        {
                            error += GeneralUtilities.GetResourceString("ManageRenmeToLicense_EnterLicenseKeyTextBox_InvalidServers") + " ";
                        }
                    }
                }
            }

            e.IsValid = valid;
            // Set even when the key is valid, in which case the message is empty.
            licenseKeyValidator.ErrorMessage = SPHttpUtility.HtmlEncode(error);
        }

        /// <summary>
        /// Handles the Click action of the btnOk control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        protected void BtnOk_Click(object sender, EventArgs e)
        {
            // Validate is called explicitly so that the custom and required-field validators have
            // run before IsValid is read.
            this.Validate();
            if (!IsValid)
            {
                return;
            }

            // Only the outer whitespace is trimmed here; the inner removal done by
            // ValidateLicenseKey is not applied to the saved key.
            string newLicenseKey = licenseKeyTextBox.Text.Trim();
            LicenseManagement.SaveLicenseKey(newLicenseKey);

            // The license is read back from storage, so the display reflects what SaveLicenseKey
            // actually stored.
            Data.License license = LicenseManagement.GetLicense();
            // Trial licenses are never submitted; only a purchased key's details go to
            // SubmitLicenseInfo.
            if (!license.IsTrial)
            {
                LicenseManagement.SubmitLicenseInfo(license);
            }
            currentLicenseLabel.Text = LicenseManagement.GetLicenseInfo(license, true);
            // The box is emptied so the key is not shown again on the returned page.
            licenseKeyTextBox.Text = "";

            CustomRibbonScriptManager.RegisterStatusMessage(this.Page, "License Updated", "The RenmeTo license was successfully updated.", "green");
        }
        #endregion Protected Methods
    }
}
