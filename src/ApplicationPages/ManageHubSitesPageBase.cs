/*
 * Lets an administrator name one farm-wide hub site collection, plus a hub for each web
 * application the solution is deployed to. The first load fills the farm URL box from stored
 * settings and binds one repeater row per deployed web application. On OK, the page validators and
 * ValidateWebAppUrls must both pass. SaveSettings then runs with elevated privileges inside a long
 * operation: it activates the help provider feature on each named site collection, deactivates it
 * on cleared ones, and stores or clears each URL. Rows are matched back to web applications by
 * comparing each row's label with WebAppData.WebAppUrl.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.ApplicationPages;
using Microsoft.SharePoint.Utilities;
using System.Collections.Generic;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Publishing;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Administration;
using ZentaRel.RenmeTo.Utilities;
using ZentaRel.RenmeTo.Data;
using System.Linq;

namespace ZentaRel.RenmeTo.ApplicationPages
{ 
    public class ManageHubSitesPageBase : OperationsPage
    {
        protected Label LabelMessage;
        protected Label LabelErrorMessage;
        protected ValidationSummary ValSummary;
        protected Button OkButton;
        protected global::Microsoft.SharePoint.WebControls.EncodedLiteral pageTitleLiteral;
        protected global::Microsoft.SharePoint.WebControls.EncodedLiteral pageTitleInTitleAreaLiteral;
        protected global::Microsoft.SharePoint.WebControls.EncodedLiteral pageDescriptionLiteral;
        protected global::System.Web.UI.WebControls.Panel propertySheetPanel;
        protected global::System.Web.UI.WebControls.Label licenseErrorLabel;
        /// <summary>
        /// Holds the farm-wide hub URL; leaving it empty makes SaveSettings deactivate and clear
        /// any stored farm hub.
        /// </summary>
        protected global::Microsoft.SharePoint.WebControls.InputFormTextBox farmHubUrlTextBox;
        protected global::Microsoft.SharePoint.WebControls.InputFormSection webAppsFormSection;
        /// <summary>
        /// One row per deployed web application; each holds an InputFormControl labelled with the
        /// web app URL, a hub URL text box and a validator, all found by ID when validating and
        /// saving.
        /// </summary>
        protected global::System.Web.UI.WebControls.Repeater webApplicationsRepeater;

        protected void Page_Load(object sender, EventArgs e)
        {
            var license = LicenseManagement.GetCachedLicense();

            // Controls are filled only on the first request, before the license check, so on
            // postback the rows and text box keep the entered values.
            if (!Page.IsPostBack)
            {
                InitializeUIControls(license);
            }

            if (!LicenseManagement.IsLicenseValid(license))
            {
                propertySheetPanel.Visible = false;
                licenseErrorLabel.Visible = true;
                licenseErrorLabel.Text = GeneralUtilities.GetResourceString("License_GenericInvalid");

                return;
            }
        }

        private void InitializeUIControls(License license)
        {
            this.pageTitleLiteral.Text = GeneralUtilities.GetResourceString("ManageHubSites_PageTitle");
            this.pageTitleInTitleAreaLiteral.Text = GeneralUtilities.GetResourceString("ManageHubSites_PageTitle");
            this.pageDescriptionLiteral.Text = GeneralUtilities.GetResourceString("ManageHubSites_PageDescription");

            farmHubUrlTextBox.Text = SettingsUtilities.GetRenmeToHelpProviderFarmHubSiteUrl();
            
            webApplicationsRepeater.DataSource = GetWebApplications();
            webApplicationsRepeater.DataBind();
        }

        protected void webApplicationsRepeater_ItemCreated(object sender, RepeaterItemEventArgs e)
        {
            var formControl = e.Item.FindControl("webAppFormControl") as InputFormControl;
            if (formControl == null)
                return;
        }

        /// <summary>
        /// Builds row data from every web application in the administration and content services,
        /// keeping only those the solution is deployed to; if the solution is missing or not
        /// deployed, the list is empty. Any exception is swallowed and the rows gathered so far are
        /// returned, so a failure yields fewer rows rather than an error.
        /// </summary>
        private List<WebAppData> GetWebApplications()
        {
            var webApps = new List<WebAppData>();

            try
            {
                var solution = GetSolution();
                foreach (SPWebApplication application in SPWebService.AdministrationService.WebApplications.Concat(SPWebService.ContentService.WebApplications))
                {
                    var deployed = false;

                    if (solution != null && solution.Deployed)
                    {
                        deployed = solution.DeployedWebApplications.Any(wa => wa.Id == application.Id);
                    }

                    if (deployed)
                    {
                        var waData = new WebAppData();
                        waData.Site = SettingsUtilities.GetRenmeToHelpProviderWebApplicationHubSiteUrl(application);
                        waData.WebAppUrl = application.GetResponseUri(SPUrlZone.Default).ToString().ToLower();
                        waData.Example = "Example: " + SPUrlUtility.CombineUrl(waData.WebAppUrl, "sites/renmeto");

                        waData.WebApp = application;

                        webApps.Add(waData);
                    }
                }
            }
            catch
            {
            }

            return webApps;
        }

        public static SPSolution GetSolution()
        {
            // With no local farm there is nothing to search, so callers treat the solution as
            // absent.
            if (SPFarm.Local == null)
            {
                return null;
            }

            // Returns the first solution matching the fixed solution ID or the package file name,
            // compared case-insensitively.
            return SPFarm.Local.Solutions.FirstOrDefault(s => s.SolutionId == new Guid("bd8e7290-db6e-4f35-8c4f-bee623d18472") || s.Name.ToLowerInvariant() == "zentarel.renmeto.wsp");
        }

        protected void OnValidateUrl(object sender, ServerValidateEventArgs e)
        {
            if (e == null)
                throw new ArgumentNullException("e");

            // An empty value stays valid; a string that does not parse as an absolute URI, such as
            // sites/hub, fails; a parsed one passes only if a site collection exists there.
            if (!string.IsNullOrEmpty(e.Value))
            {
                Uri url = null;
                try
                {
                    url = new Uri(e.Value);
                }
                catch
                {
                    e.IsValid = false;
                    return;
                }
                e.IsValid = SPSite.Exists(url);
            }
        }

        protected void OnOkButtonClick(object sender, EventArgs e)
        {
            Validate();
            if (IsValid)
            {
                // Row checks run only after the page validators pass, and nothing is hidden or
                // saved unless both succeed.
                if (ValidateWebAppUrls()) {
                    OkButton.Visible = false;
                    using (SPLongOperation longOp = new SPLongOperation(this))
                    {
                        longOp.LeadingHTML = "Please wait while we configure the RenmeTo Help Provider settings.";
                        longOp.Begin();

                        // SaveSettings runs with elevated privileges, so feature changes and
                        // setting writes use the application pool account rather than the
                        // signed-in user.
                        SPSecurity.RunWithElevatedPrivileges(delegate ()
                        {
                            SaveSettings();
                        });

                        longOp.End("/generalapplicationsettings.aspx");
                    }
                }
            }
        }

        /// <summary>
        /// Checks each row's hub URL and marks that row's validator invalid on failure. It
        /// continues through all rows so each bad row shows its own message, and returns false if
        /// any row failed. A blank URL means no hub and is accepted.
        /// </summary>
        private bool ValidateWebAppUrls()
        {
            var isValid = true;
            
            var webApps = GetWebApplications();

            foreach (RepeaterItem item in webApplicationsRepeater.Items)
            {
                // Only data rows carry the form controls; header, footer and separator rows are
                // skipped.
                if (item.ItemType == ListItemType.Item || item.ItemType == ListItemType.AlternatingItem)
                {
                    var webAppFormControl = (InputFormControl)item.FindControl("webAppFormControl");
                    var hubTextBox = (InputFormTextBox)webAppFormControl.FindControl("webAppHubUrlTextBox");
                    var customValidator = (InputFormCustomValidator)webAppFormControl.FindControl("webAppHubUrlValidator");

                    var webAppUrl = webAppFormControl.LabelText;

                    var url = hubTextBox.Text;
                    if(!string.IsNullOrEmpty(url))
                    {
                        Uri uri = null;

                        try
                        {
                            // A URL that does not parse marks the row invalid with the validator's
                            // existing message and skips the other checks.
                            uri = new Uri(url);
                        }
                        catch
                        {
                            isValid = false;
                            customValidator.IsValid = false;
                            continue;
                        }

                        if (!SPSite.Exists(uri))
                        {
                            isValid = false;
                            customValidator.IsValid = false;
                            customValidator.ErrorMessage = "The specified Site Collection does not exist.";
                        }
                        else
                        {
                            using (var site = new SPSite(url))
                            {
                                // The row's web application is found by its label URL, and the
                                // site must belong to that same web application by ID.
                                var webApp = webApps.First(w => w.WebAppUrl == webAppUrl).WebApp;
                                if (site.WebApplication.Id != webApp.Id)
                                {
                                    isValid = false;
                                    customValidator.IsValid = false;
                                    customValidator.ErrorMessage = "The specified Site Collection must exist within the " + webAppUrl + " Web Application.";
                                    continue;
                                }

                                if (!string.IsNullOrEmpty(farmHubUrlTextBox.Text))
                                {
                                    var farmHubUrl = farmHubUrlTextBox.Text.ToLower().TrimEnd('/');
                                    if (farmHubUrl == url.ToLower().TrimEnd('/'))
                                    {
                                        isValid = false;
                                        customValidator.IsValid = false;
                                        customValidator.ErrorMessage = "The specified Site Collection cannot be the same as the Farm-scoped Site Collection.";
                                        continue;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return isValid;
        }

        private void SaveSettings()
        {
            // With a farm hub given, the feature is activated if not already active, the site is
            // stored as the farm hub and authenticated users join its visitors group. A failure in
            // any step is rethrown with the URL.
            if (!string.IsNullOrEmpty(farmHubUrlTextBox.Text))
            {
                using (var site = new SPSite(farmHubUrlTextBox.Text))
                {
                    if (site == null)
                        throw new Exception("The specified site collection could not be found:" + farmHubUrlTextBox.Text);

                    try
                    {
                        EnableRibbonProviderFeature(site, false);
                        SettingsUtilities.SetRenmeToHelpProviderFarmHubSiteUrl(site);
                        GeneralUtilities.AddAuthenticatedUsersToVisitorsGroup(site);
                    }
                    catch (Exception x)
                    {
                        throw new Exception("Unable to activate the RenmeTo Help Provider Feature for the specified Farm-scoped Site Collection:" + farmHubUrlTextBox.Text, x);
                    }
                }
            }
            else
            {
                // With the farm hub cleared, the feature is removed from the previously stored
                // hub, if any, before the stored URL is cleared.
                var hubSiteUrl = SettingsUtilities.GetRenmeToHelpProviderFarmHubSiteUrl();

                if(!string.IsNullOrEmpty(hubSiteUrl))
                {
                    using (var site = new SPSite(hubSiteUrl))
                    {
                        if (site != null)
                        {
                            DisableRibbonProviderFeature(site);
                        }

                        SettingsUtilities.SetRenmeToHelpProviderFarmHubSiteUrl(null);
                    }
                }
                else
                {
                    // A stored hub whose site collection was deleted has no URL; its setting is
                    // cleared all the same.
                    SettingsUtilities.SetRenmeToHelpProviderFarmHubSiteUrl(null);
                }
            }

            // Per-web-application settings are written only while this section is visible, using
            // the same label-to-web-app matching as ValidateWebAppUrls.
            if (webAppsFormSection.Visible)
            {
                var webApps = GetWebApplications();

                foreach (RepeaterItem item in webApplicationsRepeater.Items)
                {
                    if (item.ItemType == ListItemType.Item || item.ItemType == ListItemType.AlternatingItem)
                    {
                        var webAppFormControl = (InputFormControl)item.FindControl("webAppFormControl");
                        var hubTextBox = (InputFormTextBox)webAppFormControl.FindControl("webAppHubUrlTextBox");

                        var webAppUrl = webAppFormControl.LabelText;
                        var webApp = webApps.First(w => w.WebAppUrl == webAppUrl).WebApp;
                        
                        var url = hubTextBox.Text;
                        // A blank row clears that web application's hub, first deactivating the
                        // feature on the previously stored site when there is one. A filled row
                        // activates the feature there and stores the site.
                        if (string.IsNullOrEmpty(url))
                        {
                            var hubSiteUrl = SettingsUtilities.GetRenmeToHelpProviderWebApplicationHubSiteUrl(webApp);
                            if (!string.IsNullOrEmpty(hubSiteUrl))
                            {
                                using (var site = new SPSite(hubSiteUrl))
                                {
                                    if (site != null)
                                    {
                                        DisableRibbonProviderFeature(site);
                                    }

                                    SettingsUtilities.SetRenmeToHelpProviderWebApplicationHubSiteUrl(webApp, null);
                                }
                            }
                            else
                            {
                                SettingsUtilities.SetRenmeToHelpProviderWebApplicationHubSiteUrl(webApp, null);
                            }
                        }
                        else
                        {
                            using (var site = new SPSite(url))
                            {
                                try
                                {
                                    EnableRibbonProviderFeature(site, false);
                                    SettingsUtilities.SetRenmeToHelpProviderWebApplicationHubSiteUrl(webApp, site);
                                }
                                catch (Exception x)
                                {
                                    throw new Exception("Unable to activate the RenmeTo Help Provider Feature for the specified Web Application-scoped Site Collection:" + url, x);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds the feature only when it is not active or when forced; every call here passes
        /// false, so an already active feature is left as it is.
        /// </summary>
        private void EnableRibbonProviderFeature(SPSite site, bool force)
        {
            Guid featureId = new Guid(Constants.FeatureIdHelpProvider);
            if (site.Features[featureId] == null || force)
            {
                site.Features.Add(featureId, force);
            }
        }

        /// <summary>
        /// Removes the feature only when it is active, so clearing a hub whose feature is already
        /// gone leaves the site untouched.
        /// </summary>
        private void DisableRibbonProviderFeature(SPSite site)
        {
            Guid featureId = new Guid(Constants.FeatureIdHelpProvider);
            if (site.Features[featureId] != null)
            {
                site.Features.Remove(featureId);
            }
        }

        /// <summary>
        /// Row data for the repeater. WebAppUrl is the lowercase default-zone URL used as the match
        /// key, Site is the stored hub URL, Example is hint text, and WebApp is used to read and
        /// write that web application's setting.
        /// </summary>
        public class WebAppData
        {
            public SPWebApplication WebApp { get; set; }
            public string WebAppUrl { get; set; }
            public string Site { get; set; }
            public string Example { get; set; }
        }
    }
}
