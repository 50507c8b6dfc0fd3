using System;
using System.Linq;
using System.Web;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Administration;
using ZentaRel.RenmeTo.Utilities;
using ZentaRel.RenmeTo.Data;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace ZentaRel.RenmeTo.ApplicationPages
{
    /// <summary>
    /// Code-behind Class for the Analytics.aspx page.
    /// </summary>
    public class AnalyticsPageBase : LayoutsPageBase
    {
        protected Label noDatabaseLabel;

        protected HtmlInputHidden selectedWebApplicationIdHiddenInput;
        protected HtmlInputHidden selectedSiteIdHiddenInput;

        protected Panel scopeSelectorPanel;
        protected DropDownList scopeDropDownList;
        protected Panel webAppSelectorPanel;
        protected WebApplicationSelector webAppSelector;
        protected Panel siteSelectorPanel;
        protected SiteAdministrationSelector siteSelector;
        protected Panel localeSelectorPanel;
        protected DropDownList localeDropDownList;
        protected Label nonCentralAdminLabel;

        protected System.Web.UI.WebControls.Literal previewLiteral;

        /// <summary>
        /// Only site collection administrators can open the page; the base class enforces this
        /// before any handler runs.
        /// </summary>
        protected override bool RequireSiteAdministrator
        {
            get { return true; }
        }

        /// <summary>
        /// Builds the inline script that tells the client the user's language, LCID and date picker
        /// locale, plus a script tag for the matching date picker translation when one is deployed.
        /// </summary>
        public string DateTimeLocaleScript 
        {
            get 
            {
                // Uses only the browser's first preferred language; CreateSpecificCulture maps a
                // neutral tag to a specific culture, so "de" becomes "de-DE". Without a language,
                // or with one that is no known culture, the web's locale is used.
                System.Globalization.CultureInfo culture = SPContext.Current.Web.Locale;
                try
                {
                    culture = System.Globalization.CultureInfo.CreateSpecificCulture(HttpContext.Current.Request.UserLanguages?.FirstOrDefault() ?? culture.Name);
                }
                catch (System.Globalization.CultureNotFoundException)
                {
                }
                string cultureCode = culture.Name;
                string dateLocale = culture.Name;
                int localeId = culture.LCID;

                string localeScriptFile = String.Format("/" + GeneralUtilities.GetLayoutsFolder() + "ZentaRel.RenmeTo/Scripts/i18n/datepicker-{0}.js", cultureCode);

                bool scriptFileExists = false;

                if (System.IO.File.Exists(Server.MapPath(localeScriptFile)))
                {
                    scriptFileExists = true;
                }
                else if (cultureCode.Contains("-"))
                {
                    // Falls back to the neutral part of the name, so "pt-BR" becomes "pt" and
                    // loads datepicker-pt.js when no datepicker-pt-BR.js exists.
                    cultureCode = cultureCode.Split('-')[0];
                    dateLocale = cultureCode;
                    localeScriptFile = String.Format("/" + GeneralUtilities.GetLayoutsFolder() + "ZentaRel.RenmeTo/Scripts/i18n/datepicker-{0}.js", cultureCode);
                    if (System.IO.File.Exists(Server.MapPath(localeScriptFile)))
                    {
                        scriptFileExists = true;
                    }
                }

                // When the fallback ran, the user language and date picker language are both the
                // neutral code, while the LCID stays that of the specific culture.
                string localeScript = String.Format("<script type=\"text/javascript\">var _renmeToUserLanguage = '{0}'; var _renmeToUserLCID = {1}; var _renmeToDatePickerLanguage = '{2}'</script>", cultureCode, localeId, dateLocale);

                if (scriptFileExists == false)
                    return localeScript;
                    
                // The path already starts with "/", so the site URL loses its trailing slash to
                // avoid a double slash.
                localeScript += String.Format("<script type=\"text/javascript\" src=\"{0}{1}\"></script>", SPContext.Current.Site.Url.TrimEnd('/'), localeScriptFile);

                return localeScript;
            }
        }

        /// <summary>
        /// Handles Page Load Event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void Page_Load(object sender, EventArgs e)
        {
            // The checks run in order of severity and each returns early, so only the first
            // failing condition's message is shown and nothing below is set up.
            License license = LicenseManagement.GetCachedLicense();

            if (LicenseManagement.IsLicenseValid(license) == false)
            {
                this.noDatabaseLabel.Visible = true;
                this.noDatabaseLabel.Text = GeneralUtilities.GetResourceString("License_GenericInvalid");
                return;
            }

            if (LicenseManagement.IsAnalyticsSuported(license) == false)
            {
                this.noDatabaseLabel.Visible = true;
                this.noDatabaseLabel.Text = GeneralUtilities.GetResourceString("License_EnterpriseRequired");
                return;
            }

            // An older warehouse schema is treated the same as no database, so the page never
            // queries tables that may not match.
            if (WarehouseDatabase.IsDatabaseSetup == false || WarehouseDatabase.DatabaseVersion < WarehouseDatabase.ExpectedVersion)
            {
                this.noDatabaseLabel.Visible = true;
                return;
            }

            if (!SettingsUtilities.GetIsPreviewDisabled())
            {
                this.previewLiteral.Text = "<div class=\"renmeto-analytics-openlink\" data-bind=\"click: function () { $root.openRibbonItem($data); }\"></div>";
            }

            // Set query parameter variable to empty by default, 
            // prevents the remembering of the selected web application
            // or site by the web application selector and site selector
            this.selectedWebApplicationIdHiddenInput.Value = "";
            this.selectedSiteIdHiddenInput.Value = "";
            // Each selector drops the other scope's query parameter from the URL it builds, so
            // choosing a web application does not carry a stale SiteId and the reverse.
            this.webAppSelector.RemoveQueryStringParameters = new string[] { "SiteId" };
            this.siteSelector.RemoveQueryStringParameters = new string[] { "WebApplicationId" };

            // Set up the locales based on actual site collection languages...
            PopulateLocales();

            // Are we in central administration?
            SPWebApplication webApp = SPContext.Current.Site.WebApplication;

            if (webApp.IsAdministrationWebApplication)
            {
                // The query string sets the initial scope only on first load; SiteId wins over
                // WebApplicationId, and with neither the scope is Farm.
                if (Page.IsPostBack == false)
                {
                    if (!String.IsNullOrEmpty(Request.QueryString["SiteId"]))
                        this.scopeDropDownList.SelectedValue = "SiteCollection";
                    else if (!String.IsNullOrEmpty(Request.QueryString["WebApplicationId"]))
                        this.scopeDropDownList.SelectedValue = "WebApplication";
                    else
                        this.scopeDropDownList.SelectedValue = "Farm";
                }

                this.webAppSelectorPanel.Visible = (scopeDropDownList.SelectedValue == "WebApplication");
                this.siteSelectorPanel.Visible = (scopeDropDownList.SelectedValue == "SiteCollection");

                // Somewhat of a workaround for this issue: Sometimes the web app selector does not have a currentitem...
                if (webAppSelector.CurrentItem == null && this.webAppSelectorPanel.Visible == true)
                {
                    this.webAppSelector.CurrentId = webApp.Id.ToString();
                }

                if (siteSelector.CurrentItem == null && this.siteSelectorPanel.Visible == true)
                {
                    this.siteSelector.CurrentId = SPContext.Current.Site.ID.ToString();
                }
            }
            else
            {
                // Hide all controls, they are not needed...
                this.webAppSelectorPanel.Visible = false;
                this.siteSelectorPanel.Visible = false;
                this.scopeDropDownList.Visible = false;
                this.scopeSelectorPanel.Visible = false;

                // Show a not central admin label instead...
                this.nonCentralAdminLabel.Visible = true;

                // Drop Down is set to FALSE, so the page redirect on scope DDL is not triggered
                Guid webAppId = SPContext.Current.Site.WebApplication.Id;
                Guid siteId = SPContext.Current.Site.ID;

                // special case, the site is a RenmeTo help provider site
                if (SettingsUtilities.IsRenmeToHelpProviderSite(SPContext.Current.Site))
                {
                    if (SettingsUtilities.IsRenmeToHelpProviderFarmHubSite(SPContext.Current.Site))
                    {
                        // Guid.Empty for both ids stands for farm scope; an empty site id with a
                        // web application id stands for web application scope.
                        webAppId = Guid.Empty;
                        siteId = Guid.Empty;
                        this.nonCentralAdminLabel.Text = "<strong>You are viewing RenmeTo analytics data for the entire farm.</strong> To view data for a specific web application or site collection navigate to this analytics page from the Central Administration site while logged in as a farm administrator.";
                    }
                    else if (SettingsUtilities.IsRenmeToHelpProviderWebAppHubSite(SPContext.Current.Site))
                    {
                        siteId = Guid.Empty;
                        this.nonCentralAdminLabel.Text = "<strong>You are viewing RenmeTo analytics data specific to the current web application only.</strong> To view data for other web applications or for a specific site collections within this web application navigate to this analytics page from the Central Administration site while logged in as a farm administrator.";
                    }
                }

                // The label text is still empty only when neither hub check matched, which leaves
                // site collection scope.
                if (String.IsNullOrEmpty(this.nonCentralAdminLabel.Text))
                {
                    this.nonCentralAdminLabel.Text = "<strong>You are viewing RenmeTo analytics data specific to the current site collection only.</strong> To view data for other site collections navigate to this analytics page from the Central Administration site while logged in as a farm administrator.";
                }

                // now we set the ids
                webAppSelector.CurrentId = webAppId.ToString();
                this.selectedWebApplicationIdHiddenInput.Value = webAppId.ToString();
                siteSelector.CurrentId = siteId.ToString();
                this.selectedSiteIdHiddenInput.Value = siteId.ToString();
            }

            // Passes the client ids of the hidden fields and the scope list to client script,
            // which reads the selected scope from them.
            string script = String.Format("var selectedSiteIdHiddenInputId = '{0}'; selectedWebApplicationIdHiddenInputId = '{1}'; var scopeDropDownListId = '{2}';", this.selectedSiteIdHiddenInput.ClientID, this.selectedWebApplicationIdHiddenInput.ClientID, this.scopeDropDownList.ClientID);

            ScriptManager.RegisterStartupScript(this.Page, GetType(), "initVariables", script, true);

            ScriptManager.RegisterClientScriptBlock(this.Page, GetType(), "CallMediaScript", RenmeToAdditionalPageHeadControlPageBase.GetCallMediaScript(), true);
        }

        /// <summary>
        /// Populates the locale drop down list
        /// </summary>
        private void PopulateLocales()
        {
            if (localeDropDownList.Items.Count > 0)
                return;
            
            // "0" stands for all locales; other values are LCIDs in invariant digits so the client
            // can parse them whatever the server culture.
            localeDropDownList.Items.Add(new ListItem("All Locales", "0"));
            foreach (SPLanguage lang in GeneralUtilities.GetGlobalInstalledLanguages())
            {
                localeDropDownList.Items.Add(new ListItem(String.Format("{0} ({1})", lang.DisplayName, lang.LCID), lang.LCID.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            }
        }

        /// <summary>
        /// Handles the Selected Index Changed event of the Scope DropDownList.
        /// Redirects to the farm scope or shows the web application or site collection selector.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void scopeDropDownList_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Starts from a cleared state so only the newly chosen scope's panel and hidden id
            // stay set.
            this.webAppSelectorPanel.Visible = false;
            this.siteSelectorPanel.Visible = false;
            this.selectedWebApplicationIdHiddenInput.Value = "";
            this.selectedSiteIdHiddenInput.Value = "";

            if (scopeDropDownList.SelectedValue == "Farm")
            {
                // Farm scope needs no selector, so the page reloads without query parameters.
                Response.Redirect("Analytics.aspx");
            }
            else if (scopeDropDownList.SelectedValue == "WebApplication")
            {
                this.webAppSelectorPanel.Visible = true;

                // OK there is an issue where it sometimes dont acquire the web application automatically
                if (webAppSelector.CurrentItem == null)
                {
                    this.selectedWebApplicationIdHiddenInput.Value = SPContext.Current.Site.WebApplication.Id.ToString();
                    webAppSelector.CurrentId = SPContext.Current.Site.WebApplication.Id.ToString();
                }
                else
                {
                    this.selectedWebApplicationIdHiddenInput.Value = webAppSelector.CurrentId;
                }
            }
            else if (scopeDropDownList.SelectedValue == "SiteCollection")
            {
                this.siteSelectorPanel.Visible = true;

                if (siteSelector.CurrentItem == null)
                {
                    this.selectedSiteIdHiddenInput.Value = SPContext.Current.Site.ID.ToString();
                    siteSelector.CurrentId = SPContext.Current.Site.ID.ToString();
                }
                else
                {
                    this.selectedSiteIdHiddenInput.Value = siteSelector.CurrentId;
                }
            }
        }

        /// <summary>
        /// Handles the ContextChange event of the siteSelector control.
        /// Fires when the user selects a different site in the site selector drop down box.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void siteSelector_ContextChange(object sender, EventArgs e)
        {
            SPWebApplication webApp = SPContext.Current.Site.WebApplication;

            if (webApp.IsAdministrationWebApplication)
            {
                if (siteSelector.CurrentItem == null)
                {
                    this.selectedSiteIdHiddenInput.Value = SPContext.Current.Site.ID.ToString();
                    this.siteSelector.CurrentId = SPContext.Current.Site.ID.ToString();
                }
                else
                {
                    this.selectedSiteIdHiddenInput.Value = siteSelector.CurrentId;
                }
            }
        }

        /// <summary>
        /// Handles the ContextChange event of the webAppSelector control.
        /// Fires when the user selects a different web application in the web app selector dropdown box.
        /// </summary>
        /// <param name="sender"> The event sender.
        /// </param>
        /// <param name="e">
        /// Arguments to this event.
        /// </param>
        protected void webAppSelector_ContextChange(object sender, EventArgs e)
        {
            SPWebApplication webApp = SPContext.Current.Site.WebApplication;

            if (webApp.IsAdministrationWebApplication)
            {
                if (webAppSelector.CurrentItem == null)
                {
                    this.selectedWebApplicationIdHiddenInput.Value = SPContext.Current.Site.WebApplication.Id.ToString();
                    this.webAppSelector.CurrentId = SPContext.Current.Site.WebApplication.Id.ToString();
                }
                else
                {
                    this.selectedWebApplicationIdHiddenInput.Value = webAppSelector.CurrentId;
                }
            }
        }
    }
}
