/*
 * Lets an administrator turn analytics on or off and choose its staging and warehouse databases.
 * On first load, each database section is filled from its stored connection string, or gets a
 * default name when no database exists yet, and the checkbox is read from AnalyticsManagement. An
 * invalid license, or one without analytics, hides the form. On OK, page validation fires the two
 * server validators, which check the entered settings against SQL Server. The enabled flag is then
 * saved, and when it is on, the databases are saved and then provisioned or updated inside a long
 * operation.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.ApplicationPages;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Publishing;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Administration;
using ZentaRel.RenmeTo.Utilities;
using ZentaRel.RenmeTo.Data;

namespace ZentaRel.RenmeTo.ApplicationPages
{ 
    public class ManageAnalyticsDatabasePageBase : OperationsPage
    {

        protected Label LabelMessage;
        protected Label LabelErrorMessage;
        protected ValidationSummary ValSummary;
        /// <summary>
        /// Database picker for staging: its name, server, credentials and failover server feed
        /// ValidateStagingDatabase, and SetDatabases saves its ConnectionString.
        /// </summary>
        protected global::Microsoft.SharePoint.WebControls.ContentDatabaseSection dbSection_Staging;
        protected global::Microsoft.SharePoint.WebControls.ContentDatabaseSection dbSection_Warehouse;
        protected Button OkButton;
        protected global::Microsoft.SharePoint.WebControls.EncodedLiteral pageTitleLiteral;
        protected global::Microsoft.SharePoint.WebControls.EncodedLiteral pageTitleInTitleAreaLiteral;
        protected global::Microsoft.SharePoint.WebControls.EncodedLiteral pageDescriptionLiteral;
        protected global::System.Web.UI.WebControls.Panel propertySheetPanel;
        protected global::System.Web.UI.WebControls.Label licenseErrorLabel;
        protected global::System.Web.UI.WebControls.CheckBox analyticsEnabledCheckBox;
        protected global::System.Web.UI.WebControls.PlaceHolder databasesPlaceholder;

        /// <summary>
        /// Set by ValidateStagingDatabase from the entered settings and reset to null when the
        /// database exists with unchanged credentials, so a non-null value means the entry needed
        /// validation in this request.
        /// </summary>
        private SPDatabaseParameters _stagingDatabaseParameters;
        /// <summary>
        /// Same role as the staging parameters, for the warehouse section.
        /// </summary>
        private SPDatabaseParameters _warehouseDatabaseParameters;

        protected void Page_Load(object sender, EventArgs e)
        {

            // Sections and titles are filled only on the first request, before the license check,
            // so they are filled even when the form is then hidden; on postback the controls keep
            // what the user entered.
            if (!Page.IsPostBack)
            {
                InitializeUIControls();
            }

            // Two license gates in order: an invalid license, then one without analytics, each
            // hides the property sheet, shows its own message and returns before the checkbox is
            // set.
            var license = LicenseManagement.GetCachedLicense();
            if (!LicenseManagement.IsLicenseValid(license))
            {
                propertySheetPanel.Visible = false;
                licenseErrorLabel.Visible = true;
                licenseErrorLabel.Text = GeneralUtilities.GetResourceString("License_GenericInvalid");

                return;
            }

            if (!LicenseManagement.IsAnalyticsSuported(license))
            {
                propertySheetPanel.Visible = false;
                licenseErrorLabel.Visible = true;
                licenseErrorLabel.Text = GeneralUtilities.GetResourceString("License_EnterpriseRequired");

                return;
            }
                
            // The checkbox takes the stored flag only on first load; the placeholder follows it so
            // the database sections show only while analytics is on.
            if(!IsPostBack)
            {
                analyticsEnabledCheckBox.Checked = AnalyticsManagement.IsEnabled();
                databasesPlaceholder.Visible = analyticsEnabledCheckBox.Checked;
            }
        }

        private void InitializeUIControls()
        {

            var stagingDbSection = dbSection_Staging;
            var warehouseDbSection = dbSection_Warehouse;

            // Each lookup returns null when no connection string is stored; a non-null database
            // can still report Exists as false, which is handled the same as null.
            SPDatabase stagingDatabase = GetExistingStagingDatabase();
            SPDatabase warehouseDatabase = GetExistingWarehouseDatabase();

            // An existing database loads the section from its connection string and switches it to
            // Edit mode; a missing failover server becomes an empty string.
            if (stagingDatabase != null && stagingDatabase.Exists)
            {
                stagingDbSection.ConnectionString = stagingDatabase.DatabaseConnectionString;
                stagingDbSection.FailoverDatabaseServer = stagingDatabase.FailoverServer != null ? stagingDatabase.FailoverServer.Name : string.Empty;
                stagingDbSection.DisplayMode = ContentDatabaseSectionMode.Edit;
            }
            else
            {
                // With no existing database the section only gets a default name, so the user
                // supplies server and credentials for a new one.
                stagingDbSection.DatabaseName = "SharePoint_RenmeTo_Staging";
            }

            if (warehouseDatabase != null && warehouseDatabase.Exists)
            {
                warehouseDbSection.ConnectionString = warehouseDatabase.DatabaseConnectionString;
                warehouseDbSection.FailoverDatabaseServer = warehouseDatabase.FailoverServer != null ? warehouseDatabase.FailoverServer.Name : string.Empty;
                warehouseDbSection.DisplayMode = ContentDatabaseSectionMode.Edit;
            }
            else
            {
                warehouseDbSection.DatabaseName = "SharePoint_RenmeTo_Warehouse";
            }

            stagingDbSection.Title = GeneralUtilities.GetResourceString("ManageAnalyticsDatabase_StagingDatabaseTitle");
            stagingDbSection.Description = GeneralUtilities.GetResourceString("ManageAnalyticsDatabase_StagingDatabaseDescription");
            warehouseDbSection.Title = GeneralUtilities.GetResourceString("ManageAnalyticsDatabase_WarehouseDatabaseTitle");
            warehouseDbSection.Description = GeneralUtilities.GetResourceString("ManageAnalyticsDatabase_WarehouseDatabaseDescription");

            this.pageTitleLiteral.Text = GeneralUtilities.GetResourceString("ManageAnalyticsDatabase_PageTitle");
            this.pageTitleInTitleAreaLiteral.Text = GeneralUtilities.GetResourceString("ManageAnalyticsDatabase_PageTitle");
            this.pageDescriptionLiteral.Text = GeneralUtilities.GetResourceString("ManageAnalyticsDatabase_PageDescription");
        }
        

        protected void ValidateStagingDatabase(object sender, ServerValidateEventArgs e)
        {

            // The sender is cast to CustomValidator below, so this handler works only when wired
            // to a CustomValidator.
            if (e == null)
                throw new ArgumentNullException("e");

            var databaseSection = dbSection_Staging;
            // Windows authentication passes null user name and password, so SQL credentials are
            // carried only when SQL authentication is chosen.
            _stagingDatabaseParameters = SPDatabaseParameters.CreateParameters(
                databaseSection.DatabaseName,
                databaseSection.DatabaseServer,
                databaseSection.UseWindowsAuthentication ? null : databaseSection.DatabaseUserName,
                databaseSection.UseWindowsAuthentication ? null : databaseSection.DatabasePassword,
                databaseSection.FailoverDatabaseServer,
                SPDatabaseParameterOptions.None);

            SPDatabase database = new SPDatabase(_stagingDatabaseParameters);

            // A database that does not exist yet gets full validation; an SPException marks the
            // validator invalid with its HTML-encoded message, and the method returns either way.
            if (!database.Exists)
            {
                try
                {
                    _stagingDatabaseParameters.Validate(SPDatabaseValidation.All);
                }
                catch (SPException ex)
                {
                    e.IsValid = false;
                    ((CustomValidator)sender).ErrorMessage = SPHttpUtility.HtmlEncode(ex.Message);
                }
                return;
            }

            // For an existing database only the server is re-validated, and only when the
            // credentials differ from the stored ones or nothing is stored.
            if (DatabaseCredentialsChanged(_stagingDatabaseParameters, GetExistingStagingDatabase()))
            {
                try
                {
                    _stagingDatabaseParameters.Validate(SPDatabaseValidation.Server);
                }
                catch (SPException ex)
                {
                    e.IsValid = false;
                    ((CustomValidator)sender).ErrorMessage = SPHttpUtility.HtmlEncode(ex.Message);
                }
                return;
            }

            // Existing database with unchanged credentials: nothing to check, so the parameters
            // are dropped and the validator stays valid.
            _stagingDatabaseParameters = null;
        }

        /// <summary>
        /// Same three-way check as ValidateStagingDatabase, applied to the warehouse section and
        /// its stored connection string.
        /// </summary>
        protected void ValidateWarehouseDatabase(object sender, ServerValidateEventArgs e)
        {
            if (e == null)
                throw new ArgumentNullException("e");

            var databaseSection = dbSection_Warehouse;
            _warehouseDatabaseParameters = SPDatabaseParameters.CreateParameters(
                databaseSection.DatabaseName,
                databaseSection.DatabaseServer,
                databaseSection.UseWindowsAuthentication ? null : databaseSection.DatabaseUserName,
                databaseSection.UseWindowsAuthentication ? null : databaseSection.DatabasePassword,
                databaseSection.FailoverDatabaseServer,
                SPDatabaseParameterOptions.None);

            SPDatabase database = new SPDatabase(_warehouseDatabaseParameters);

            if (!database.Exists)
            {
                try
                {
                    _warehouseDatabaseParameters.Validate(SPDatabaseValidation.All);
                }
                catch (SPException ex)
                {
                    e.IsValid = false;
                    ((CustomValidator)sender).ErrorMessage = SPHttpUtility.HtmlEncode(ex.Message);
                }
                return;
            }

            if (DatabaseCredentialsChanged(_warehouseDatabaseParameters, GetExistingWarehouseDatabase()))
            {
                try
                {
                    _warehouseDatabaseParameters.Validate(SPDatabaseValidation.Server);
                }
                catch (SPException ex)
                {
                    e.IsValid = false;
                    ((CustomValidator)sender).ErrorMessage = SPHttpUtility.HtmlEncode(ex.Message);
                }
                return;
            }

            _warehouseDatabaseParameters = null;
        }

        private SPDatabase GetExistingStagingDatabase()
        {
            // Rebuilds an SPDatabase from the stored connection string, returning null when it is
            // null or empty; SetDatabases relies on this reading the value it has just saved.
            var connectionString = Database.GetConnectionString(Database.DatabaseType.Staging);
            if (string.IsNullOrEmpty(connectionString))
                return null;

            var parameters = SPDatabaseParameters.FromConnectionString(connectionString, SPDatabaseParameterOptions.None);
            return new SPDatabase(parameters);
        }

        private SPDatabase GetExistingWarehouseDatabase()
        {
            var connectionString = Database.GetConnectionString(Database.DatabaseType.Warehouse);
            if (string.IsNullOrEmpty(connectionString))
                return null;

            var parameters = SPDatabaseParameters.FromConnectionString(connectionString, SPDatabaseParameterOptions.None);
            return new SPDatabase(parameters);
        }

        /// <summary>
        /// Reports whether the entered credentials differ from the stored database's. Examples: no
        /// stored database gives true; Windows auth on both sides (both user names null) gives
        /// false; the same SQL user with an empty password gives false, so a blank password is not
        /// a change; user sa against SA gives true, because the string comparison is
        /// case-sensitive.
        /// </summary>
        private static bool DatabaseCredentialsChanged(SPDatabaseParameters parameters, SPDatabase database)
        {

            if (database == null)
            {
                return true;
            }

            return parameters.Username != database.Username
                || (parameters.Username != null && !string.IsNullOrEmpty(parameters.Password) && parameters.Password != database.Password);
        }

        protected void analyticsEnabledCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            // Only toggles visibility on the checkbox postback; nothing is saved until OK.
            databasesPlaceholder.Visible = analyticsEnabledCheckBox.Checked;
        }

        protected void OnOkButtonClick(object sender, EventArgs e)
        {
            // Validate runs both server validators, so the database settings are checked before
            // anything is stored.
            Validate();
            if (IsValid)
            {
                OkButton.Visible = false;
                // The flag is stored first; when it is off, the database settings are not saved
                // and the page just redirects.
                AnalyticsManagement.SetIsEnabled(analyticsEnabledCheckBox.Checked);

                if (analyticsEnabledCheckBox.Checked)
                {
                    SetDatabases();
                }
                else
                {
                    Response.Redirect("/generalapplicationsettings.aspx");
                }
            }
        }

        protected void SetDatabases()
        {
            // The long operation shows a wait page while provisioning runs, and End redirects to
            // the general settings page.
            using (SPLongOperation longOp = new SPLongOperation(this))
            {
                longOp.LeadingHTML = "Please wait while we configure the RenmeTo Analytics databases.";
                longOp.Begin();

                var stagingDbSection = dbSection_Staging;
                // Connection strings are saved before the lookups below, so those lookups see the
                // newly chosen databases rather than the previous ones.
                Database.SaveConnectionString(stagingDbSection.ConnectionString, Database.DatabaseType.Staging);

                var warehouseDbSection = dbSection_Warehouse;
                Database.SaveConnectionString(warehouseDbSection.ConnectionString, Database.DatabaseType.Warehouse);

                var existingStagingDatabase = GetExistingStagingDatabase();
                var existingWarehouseDatabase = GetExistingWarehouseDatabase();

                // A missing database is provisioned from scratch and an existing one goes through
                // Ensure; staging and warehouse are decided independently, so one can be created
                // while the other is updated.
                if (existingStagingDatabase == null || !existingStagingDatabase.Exists)
                {
                    StagingDatabase.ProvisionAnalyticsStagingDatabase(stagingDbSection.ConnectionString);
                }
                else
                {
                    StagingDatabase.EnsureAnalyticsStagingDatabases(stagingDbSection.ConnectionString);
                }

                if (existingWarehouseDatabase == null || !existingWarehouseDatabase.Exists)
                {
                    WarehouseDatabase.ProvisionAnalyticsWarehouseDatabase(warehouseDbSection.ConnectionString);
                }
                else
                {
                    WarehouseDatabase.EnsureAnalyticsWarehouseDatabases(warehouseDbSection.ConnectionString);
                }

                // Web application access is granted only after both databases are in place.
                Database.GrantAccessToWebApplications();

                longOp.End("/generalapplicationsettings.aspx");
            }
        }

        internal enum PageEditMode
        {
            Create,
            Edit
        }
    }
}
