/*
 * Drives a SharePoint administration page that shows items from a provider list in an SPGridView
 * and adds a ribbon tab with view, edit, import, export, copy and delete commands. The chosen view
 * arrives once in the View query string and is then kept in view state. Through HandleViewChange,
 * it decides how the grid groups, sorts and filters, while the locale drop-down picks which
 * locale's rows FillDataTable loads. At prerender the grid is refreshed, and RegisterTab emits the
 * ribbon commands and a client callback function. Delete and copy requests return through
 * ICallbackEventHandler: RaiseCallbackEvent parses the selection and runs the operation, then
 * GetCallbackResult returns the outcome stored in three fields.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Web.UI.WebControls;
using ZentaRel.RenmeTo.GridView;
using ZentaRel.RenmeTo.Utilities;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.Web.CommandUI;


namespace ZentaRel.RenmeTo.ApplicationPages
{
    /// <summary>
    /// Extends the shared grid page base, which supplies the grid and pager properties, the sort
    /// and filter state, SortGridView and RefreshDataGrid used below. Implementing
    /// ICallbackEventHandler lets the ribbon script call RaiseCallbackEvent without a full
    /// postback.
    /// </summary>
    public class ManageRenmeToHelpItemsPageBase
        : GridViewPageBase, System.Web.UI.ICallbackEventHandler
    {
        #region Fields

        protected System.Web.UI.UserControl ribbonItemsViewHeaderTop;
        protected DropDownList localeDropDownList;
        protected DropDownList itemsPerPageHeaderDropDownList;
        protected DropDownList itemsPerPageFooterDropDownList;
        protected Label pageError;
        protected HiddenField selectedItemsTextBox;
        protected Button refreshButton;
        protected MenuItemTemplate ribbonItemsMenuEdit;
        protected MenuItemTemplate ribbonItemsMenuDeleteAll;
        protected MenuItemTemplate ribbonItemsMenuDeleteLocale;
		protected MenuItemTemplate ribbonItemsMenuCopyItem;
        protected System.Web.UI.UpdatePanel updatePanel1;
        protected System.Web.UI.WebControls.Literal invalidLicenseLiteral;
        protected SPGridView ribbonItemsGridView;
        protected SPGridViewPager ribbonItemsGridViewPager;

        /// <summary>
        /// Starts as AllItems, the enum's first value, until the query string or view state sets
        /// it. HandleViewChange, FillDataTable and SortItemsView all read it to shape the grid.
        /// </summary>
        private ViewType _currentView;
        /// <summary>
        /// Returned by GetColumnNames. 'Group', 'RenmeToScope', 'RenmeToSelector' and 'Viewer' also
        /// serve as the group fields in HandleViewChange.
        /// </summary>
        private readonly string[] _columnNames = new[]
            {
                "__spId", "Id", "Locale", "RenmeToIcon", "Title", "Group",
                "RenmeToSize", "RenmeToScope", "RenmeToSelector", "Sequence",
                "Description", "ShowInNewWindow", "Viewer", "Link", "RenmeToPermissions",
                "RenmeToUniqueId", "__source", "Modified", "Created",
            };

        /// <summary>
        /// Outcome of the last callback operation, written during RaiseCallbackEvent and read back
        /// by GetCallbackResult in the same request. _commandResult stays null when the selection
        /// was empty, so the reply then starts with an empty value.
        /// </summary>
        private string _commandResultMessage;
        private string _commandResultLabel;
        private bool? _commandResult = new bool?();

        /// <summary>
        /// Member names double as the View query-string values that the ribbon view buttons send,
        /// e.g. View=ByScope.
        /// </summary>
        private enum ViewType
        {
            AllItems,
            ByGroup,
            ByScope,
            BySelector,
            ByViewer
        }

        /// <summary>
        /// Read from the license cache in OnLoad and checked in RegisterTab, which disables the
        /// ribbon commands when the license is not valid.
        /// </summary>
        private Data.License _license;

        #endregion

        #region Properties

        /// <summary>
        /// Gets a value indicating whether the user must be a site collection administrator.
        /// </summary>
        protected override bool RequireSiteAdministrator
        {
            get { return true; }
        }

        /// <summary>
        /// Gets the permissions that the user must have to view this page.
        /// </summary>
        protected override SPBasePermissions RightsRequired
        {
            get { return SPBasePermissions.ManageLists; }
        }

        /// <summary>
        /// Exposes the view as its enum name. The setter parses case-insensitively, so 'byscope'
        /// becomes ByScope, while an unknown name such as 'Foo' is ignored and the previous view
        /// stays in place.
        /// </summary>
        protected string CurrentView
        {
            get { return _currentView.ToString(); }
            set
            {
                try
                {
                    _currentView = (ViewType) Enum.Parse(typeof (ViewType), value, true);
                }
                catch (ArgumentException)
                {
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether the grid should fill with data
        /// when the filtering criteria change
        /// </summary>
        public override bool FillDataOnChange
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the grid should fill with data
        /// on initial page load
        /// </summary>
        public override bool FillDataOnInitialLoad
        {
            get
            {
                return false;
            }
        }

		/// <summary>
		/// URL of this page carrying the current view, filter and sort, passed as the Source
		/// parameter of linked pages so they can return here in the same state. Each value is
		/// encoded on its own, then the whole URL is encoded again so it travels as a single query
		/// value. SortDirection + "" turns the enum into its name.
		/// </summary>
		private string Source
        {
			get 
			{
				return SPHttpUtility.UrlKeyValueEncode(String.Format("{0}/{1}ZentaRel.RenmeTo/ManageRenmeToHelpItems.aspx?View={2}&FilterColumn={3}&FilterValue={4}&SortColumn={5}&SortDirection={6}",
					this.Site.ServerRelativeUrl.TrimEnd(new[] { '/' }),
                    ZentaRel.RenmeTo.Utilities.GeneralUtilities.GetLayoutsFolder(this.Site),
                    SPHttpUtility.UrlKeyValueEncode(CurrentView),
                    SPHttpUtility.UrlKeyValueEncode(FilterColumn),
                    SPHttpUtility.UrlKeyValueEncode(FilterValue),
                    SPHttpUtility.UrlKeyValueEncode(SortColumn),
					SPHttpUtility.UrlKeyValueEncode(SortDirection + "")));
			}
        }

        #endregion

        /// <summary>
        /// Runs only when the drop-down is empty, so items kept in view state across postbacks are
        /// not added twice. The first entry has value '0', the same number the delete code uses for
        /// the Default locale. Each installed language follows as 'DisplayName (LCID)' with its
        /// LCID as the value.
        /// </summary>
        private void PopulateLocales()
        {
            if (localeDropDownList.Items.Count > 0)
            {
                return;
            }
            localeDropDownList.Items.Add(new ListItem(GeneralUtilities.GetResourceString("Locale_DefaultLabel"), "0") { Selected = true });
            foreach (SPLanguage language in GeneralUtilities.GetGlobalInstalledLanguages())
            {
                localeDropDownList.Items.Add(new ListItem(language.DisplayName + " (" + language.LCID + ")", language.LCID.ToString(CultureInfo.InvariantCulture)));
            }
        }

        /// <summary>
        /// On the first request the view comes from the query string. On postbacks it comes back
        /// from view state, because the query string is read only once.
        /// </summary>
        protected override void OnLoad(EventArgs args)
        {
            base.OnLoad(args);
            _license = LicenseManagement.GetCachedLicense();
            if (!Page.IsPostBack)
            {
                string view = Request.QueryString["view"];
                if (view != null)
                {
                    CurrentView = view;
                }
                // Stored after parsing, so an unrecognized view name stores the default AllItems.
                ViewState["CurrentView"] = _currentView;
                // HandleViewChange runs before PopulateLocales below, so on a first request with
                // an empty drop-down the group heading resource is looked up with locale 0.
                HandleViewChange();
            }
            else
            {
                object currentView = ViewState["CurrentView"];
                // Without a stored view, the grid keeps the settings it already has and
                // HandleViewChange is skipped.
                if (currentView != null)
                {
                    _currentView = (ViewType)currentView;
                    HandleViewChange();
                }
                // ScriptManager registration also applies to partial postbacks from the update
                // panel, so initGrid() runs again after each postback, including partial ones.
                System.Web.UI.ScriptManager.RegisterStartupScript(Page, GetType(), "initGrid", "initGrid();", true);
            }
            string relativeWebUrl = SPContext.Current.Site.ServerRelativeUrl;
            if (relativeWebUrl == string.Empty)
            {
                relativeWebUrl = "/";
            }
			string resourcePath = SPUrlUtility.CombineUrl(relativeWebUrl, GeneralUtilities.GetLayoutsFolder());

            // Makes sure the child controls exist before PopulateLocales fills the locale
            // drop-down.
            this.EnsureChildControls();
            PopulateLocales();
        }

        /// <summary>
        /// Runs after postback event handlers such as the sort, locale and page-size handlers, so
        /// the grid and the ribbon reflect any changes those handlers made.
        /// </summary>
        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            RefreshDataGrid();
            RegisterTab();
        }

        /// <summary>
        /// GridViewItemList and GridViewPager are set before base.OnInit, so anything the base
        /// class does with them during its initialization sees this page's grid and pager.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            GridViewItemList = ribbonItemsGridView;
            GridViewPager = ribbonItemsGridViewPager;
            base.OnInit(e);

            // A ScriptManager has to precede the update panel in the form, so one is inserted at
            // index 0 when the page has none.
            if (System.Web.UI.ScriptManager.GetCurrent(Page) == null)
            {
                Page.Form.Controls.AddAt(0, new System.Web.UI.ScriptManager());
            }
            // Makes the refresh button trigger an asynchronous postback instead of a full page
            // reload.
            System.Web.UI.ScriptManager.GetCurrent(Page).RegisterAsyncPostBackControl(this.refreshButton);

            // Client callbacks are postbacks as well, so the delete and copy callbacks must also
            // carry a valid form digest. A failed check ends the request with a SecurityException.
            if (Page.IsPostBack)
            {
                if (!SPUtility.ValidateFormDigest())
                {
                    throw new System.Security.SecurityException("The security validation for the page has failed.");
                }
            }
        }

        /// <summary>
        /// Fills the provided DataTable with the necessary data
        /// </summary>
        public override void FillDataTable(DataTable table)
        {
            // Loads rows for the locale chosen in the drop-down. The two flags are true only in
            // the ByScope and BySelector views respectively, and Source carries the current page
            // state for links back here.
            var list = ZentaRel.RenmeTo.Utilities.SettingsUtilities.GetRenmeToHelpProviderList(Site);
			ZentaRel.RenmeTo.GridView.GridViewData.FillDataTable(list, this.localeDropDownList.SelectedValue,
				_currentView == ViewType.ByScope, _currentView == ViewType.BySelector, Source, table);
        }

        /// <summary>
        /// Adds the filter values of the given field to the provided DataTable
        /// </summary>
        public override void AddCustomFilterDataToDataTable(DataTable table, string filterField)
        {
            // Uses the same locale, view flags and Source as FillDataTable, so the filter choices
            // match the rows shown.
            var list = ZentaRel.RenmeTo.Utilities.SettingsUtilities.GetRenmeToHelpProviderList(Site);
			ZentaRel.RenmeTo.GridView.GridViewData.GetFilterDataTable(list, this.localeDropDownList.SelectedValue, table, filterField,
				_currentView == ViewType.ByScope, _currentView == ViewType.BySelector, Source);
        }

        /// <summary>
        /// Gets an array of strings with SharePoint field names. Only fields in this list
        /// should be used for the FilterColumn and SortColumn properties.
        /// </summary>
        public override string[] GetColumnNames()
        {
            return _columnNames;
        }

        /// <summary>
        /// Maps a column name to one that is sortable.
        /// </summary>
        private static string MapColumnToSortableColumn(string columnName)
        {
            if (columnName == null)
            {
                return columnName;
            }
            return columnName;
        }

        /// <summary>
        /// Configures the grid for _currentView. Each grouped view first sorts ascending on its
        /// group column unless the grid is already sorted on it. It then groups on that column with
        /// a localized heading and turns off sorting, filtering and grid view state. AllItems, and
        /// any other value, turns those back on. Paging stays on in every view.
        /// </summary>
        private void HandleViewChange()
        {
            GridViewItemList.AllowPaging = true;
            uint locale = 0;
            // An empty or non-numeric drop-down value leaves locale at 0, for example before
            // PopulateLocales has filled the list.
            uint.TryParse(localeDropDownList.SelectedValue, out locale);
            switch (_currentView)
            {
                case ViewType.ByGroup:
                    // Sorting by the group column keeps rows with the same value next to each
                    // other, which grouping needs.
                    if (SortColumn != "Group")
                    {
                        SortGridView(new GridViewSortEventArgs("Group", SortDirection.Ascending));
                    }
                    GridViewItemList.AllowGrouping = true;
                    GridViewItemList.GroupField = "Group";
                    GridViewItemList.GroupFieldDisplayName =
                        GeneralUtilities.GetResourceString("ManageRenmeToHelpItems_ViewGroupByGroupHeading",
                                                           locale);
                    GridViewItemList.AllowSorting = false;
                    GridViewItemList.AllowFiltering = false;
                    // With grid view state off in grouped views, the grid is rebuilt on each
                    // request rather than restored.
                    GridViewItemList.EnableViewState = false;
                    break;

                case ViewType.ByViewer:
                    if (SortColumn != "Viewer")
                    {
                        SortGridView(new GridViewSortEventArgs("Viewer", SortDirection.Ascending));
                    }
                    GridViewItemList.AllowGrouping = true;
                    GridViewItemList.GroupField = "Viewer";
                    GridViewItemList.GroupFieldDisplayName =
                        GeneralUtilities.GetResourceString("ManageRenmeToHelpItems_ViewGroupByViewerHeading",
                                                           locale);
                    GridViewItemList.AllowSorting = false;
                    GridViewItemList.AllowFiltering = false;
                    GridViewItemList.EnableViewState = false;
                    break;

                case ViewType.ByScope:
                    if (SortColumn != "RenmeToScope")
                    {
                        SortGridView(new GridViewSortEventArgs("RenmeToScope", SortDirection.Ascending));
                    }
                    GridViewItemList.AllowGrouping = true;
                    GridViewItemList.GroupField = "RenmeToScope";
                    GridViewItemList.GroupFieldDisplayName =
                        GeneralUtilities.GetResourceString("ManageRenmeToHelpItems_ViewGroupByScopeHeading",
                                                           locale);
                    GridViewItemList.AllowSorting = false;
                    GridViewItemList.AllowFiltering = false;
                    GridViewItemList.EnableViewState = false;
                    break;

                case ViewType.BySelector:
                    if (SortColumn != "RenmeToSelector")
                    {
                        SortGridView(new GridViewSortEventArgs("RenmeToSelector", SortDirection.Ascending));
                    }
                    GridViewItemList.AllowGrouping = true;
                    GridViewItemList.GroupField = "RenmeToSelector";
                    GridViewItemList.GroupFieldDisplayName =
                        GeneralUtilities.GetResourceString("ManageRenmeToHelpItems_ViewGroupBySelectorHeading",
                                                           locale);
                    GridViewItemList.AllowSorting = false;
                    GridViewItemList.AllowFiltering = false;
                    GridViewItemList.EnableViewState = false;
                    break;

                // Covers AllItems, the only view in which users may sort and filter.
                default:
                    GridViewItemList.AllowSorting = true;
                    GridViewItemList.AllowFiltering = true;
                    GridViewItemList.EnableViewState = true;
                    break;
            }
        }

        /// <summary>
        /// Header sort clicks are honoured only in AllItems. In grouped views they are ignored so
        /// the group column's order stays intact. A null argument raises ArgumentException.
        /// </summary>
        protected void SortItemsView(object sender, GridViewSortEventArgs e)
        {
            if (e == null)
            {
                throw new ArgumentException("e");
            }

            if (_currentView != ViewType.ByGroup && 
                _currentView != ViewType.ByViewer &&
                _currentView != ViewType.ByScope &&
                _currentView != ViewType.BySelector)
            {
                e.SortExpression = MapColumnToSortableColumn(e.SortExpression);
                SortGridView(e);
            }
        }

        /// <summary>
        /// Clears any filter before reloading, so a filter chosen for the previous locale is not
        /// applied to the new locale's rows.
        /// </summary>
        protected void localeDropDownList_SelectedIndexChanged(object sender, EventArgs e)
        {
            FilterExpression = string.Empty;
            RefreshDataGrid();
        }

        /// <summary>
        /// Copies the choice to the footer list so both pagers show the same size. int.Parse throws
        /// if the value is not a number.
        /// </summary>
        protected void itemsPerPageHeaderDropDownList_SelectedIndexChanged(object sender, EventArgs e)
        {
            int newPageSize = int.Parse(itemsPerPageHeaderDropDownList.SelectedValue);
            itemsPerPageFooterDropDownList.SelectedValue = itemsPerPageHeaderDropDownList.SelectedValue;
            GridViewItemList.PageSize = newPageSize;
            RefreshDataGrid();
        }

        /// <summary>
        /// Mirror of the header handler: here the header list takes the footer's value.
        /// </summary>
        protected void itemsPerPageFooterDropDownList_SelectedIndexChanged(object sender, EventArgs e)
        {
            int newPageSize = int.Parse(itemsPerPageFooterDropDownList.SelectedValue);
            itemsPerPageHeaderDropDownList.SelectedValue = itemsPerPageFooterDropDownList.SelectedValue;
            GridViewItemList.PageSize = newPageSize;
            RefreshDataGrid();
        }

        #region Ribbon Components

        /// <summary>
        /// Defines client-side strings under RenmeTo.Res for the page component script. Single
        /// quotes are escaped with a backslash because each value sits inside a single-quoted
        /// JavaScript literal, e.g. it's becomes it\'s.
        /// </summary>
        public void RegisterResourceStrings()
        {
            var resources = new StringBuilder();
            resources.AppendLine("Type.registerNamespace('RenmeTo.Res');");
            resources.AppendFormat("RenmeTo.Res.deleteConfirmationText = '{0}';\r\n",
                GeneralUtilities.GetResourceString("ManageRenmeToHelpItems_DeleteItemConfirmation").Replace("'", "\\'"));
			resources.AppendFormat("RenmeTo.Res.copyItemButtonLabelText = '{0}';\r\n",
                GeneralUtilities.GetResourceString("ManageRenmeToHelpItems_CopyItemButtonLabel").Replace("'", "\\'"));
			resources.AppendFormat("RenmeTo.Res.copyLocaleButtonLabelText = '{0}';\r\n",
                GeneralUtilities.GetResourceString("ManageRenmeToHelpItems_CopyLocaleButtonLabel").Replace("'", "\\'"));
            // Registered under a fixed key, so repeated calls within one request emit the block
            // only once.
            Page.ClientScript.RegisterClientScriptBlock(GetType(), "ResourceStrings", resources.ToString(), true);
        }

		/// <summary>
		/// Registers the ribbon tab.
		/// </summary>
		public void RegisterTab()
		{
			// Called from OnPreRender on every request, so the resource strings are registered
			// together with the tab and its commands.
			RegisterResourceStrings();
			// When the page has a ribbon, it is shown expanded with the management tab selected.
			// The tab is made available first if it is not already.
			SPRibbon ribbon = SPRibbon.GetCurrent(Page);
			if (ribbon != null)
			{
				ribbon.Visible = true;
				ribbon.Minimized = false;
				ribbon.CommandUIVisible = true;
				ribbon.InitialTabId = "Ribbon.RenmeTo.ManageItemsTab";
				if (!ribbon.IsTabAvailable("Ribbon.RenmeTo.ManageItemsTab"))
				{
					ribbon.MakeTabAvailable("Ribbon.RenmeTo.ManageItemsTab");
				}
			}

			var scriptManager = Page.ClientScript;
			var commands = new List<IRibbonCommand>();
			// The site collection's server-relative URL is empty at the root, so '/' gives
			// CombineUrl a valid base. resourcePath then points at the layouts folder, where the
			// linked pages and the component script are addressed.
			string relativeWebUrl = SPContext.Current.Site.ServerRelativeUrl;
			if (relativeWebUrl == string.Empty)
			{
				relativeWebUrl = "/";
			}
            string resourcePath = SPUrlUtility.CombineUrl(relativeWebUrl, GeneralUtilities.GetLayoutsFolder());
			// Each SPRibbonCommand pairs a command id with the script run on click and a script
			// that decides whether it is enabled. 'true' keeps a command enabled, while view and
			// edit depend on singleItemSelected() and the copy commands on oneOrMoreItemSelected()
			// in the client component.
			commands.Add(new SPRibbonCommand("ExportItemsButton_OnClick",
				String.Format(
					"RenmeTo.ManageItemsRibbon.PageComponent.instance.exportItems('{0}', '{1}');",
					resourcePath + "ZentaRel.RenmeTo/ExportRenmeToHelpItems.aspx?Source=" + this.Source,
					GeneralUtilities.GetResourceString(
						"ManageRenmeToHelpItems_ExportItemsButtonLabel").Replace("'", "\\'")),
				"true"));
			commands.Add(new SPRibbonCommand("ImportItemsButton_OnClick",
				String.Format(
					"RenmeTo.ManageItemsRibbon.PageComponent.instance.importItems('{0}', '{1}');",
					resourcePath + "ZentaRel.RenmeTo/ImportRenmeToHelpItems.aspx?Source=" + this.Source,
					GeneralUtilities.GetResourceString(
						"ManageRenmeToHelpItems_ImportItemsButtonLabel").Replace("'", "\\'")),
				"true"));
			commands.Add(new SPRibbonCommand("NewItemButton_OnClick",
				String.Format("document.location.href='{0}';",
					resourcePath + "ZentaRel.RenmeTo/ManageRenmeToHelpItem.aspx?mode=add&Source=" + this.Source),
				"true"));
			commands.Add(new SPRibbonCommand("ViewItemButton_OnClick",
				String.Format("RenmeTo.ManageItemsRibbon.PageComponent.instance.viewItem('{0}&id=');",
					resourcePath + "ZentaRel.RenmeTo/ManageRenmeToHelpItem.aspx?mode=display&Source=" + this.Source),
				"RenmeTo.ManageItemsRibbon.PageComponent.instance.singleItemSelected()"));
			commands.Add(new SPRibbonCommand("EditItemButton_OnClick",
				String.Format("RenmeTo.ManageItemsRibbon.PageComponent.instance.editItem('{0}&id=');",
					resourcePath + "ZentaRel.RenmeTo/ManageRenmeToHelpItem.aspx?mode=edit&Source=" + this.Source),
				"RenmeTo.ManageItemsRibbon.PageComponent.instance.singleItemSelected()"));
			commands.Add(new SPRibbonCommand("RenameGroupsButton_OnClick",
				String.Format(
					"RenmeTo.ManageItemsRibbon.PageComponent.instance.renameGroups('{0}', '{1}');",
					resourcePath + "ZentaRel.RenmeTo/RenameRenmeToHelpItemGroups.aspx?Source=" + this.Source,
					GeneralUtilities.GetResourceString(
						"ManageRenmeToHelpItems_RenameGroupsButtonLabel").Replace("'", "\\'")),
				"true"));
			// The delete and copy-item commands run on the server through ExecuteCallbackFunction,
			// which is defined below.
			commands.Add(new SPRibbonCommand("DeleteAllButton_OnClick",
                "ExecuteCallbackFunction('deleteAll', '', '');"));
			commands.Add(new SPRibbonCommand("DeleteLocaleButton_OnClick",
                "ExecuteCallbackFunction('deleteLocale', '', '');"));
			// The copy menu is filled by the client function getCopyMenuXml and is enabled only
			// when one or more items are selected.
			commands.Add(new SPRibbonPopulateQueryCommand("PopulateCopyMenu",
                "RenmeTo.ManageItemsRibbon.PageComponent.instance.getCopyMenuXml",
                "RenmeTo.ManageItemsRibbon.PageComponent.instance.oneOrMoreItemSelected()"));
			commands.Add(new SPRibbonCommand("CopyItemButton_OnClick",
                "ExecuteCallbackFunction('copyItem', '', '');"));
			commands.Add(new SPRibbonCommand("CopyLocaleButton_OnClick",
				String.Format("RenmeTo.ManageItemsRibbon.PageComponent.instance.copyLocales('{0}', '{1}');",
					resourcePath + "ZentaRel.RenmeTo/CopyRenmeToHelpItemsLocale.aspx?Source=" + this.Source,
					GeneralUtilities.GetResourceString("ManageRenmeToHelpItems_CopyLocaleButtonLabel").Replace("'", "\\'")),
				"RenmeTo.ManageItemsRibbon.PageComponent.instance.oneOrMoreItemSelected()"));
			// Builds ExecuteCallbackFunction, which shows a working dialog, reads the
			// selected-items text and sends 'operation|selection' to RaiseCallbackEvent through an
			// ASP.NET client callback. For example, deleting the 1033 versions of items 12 and 15
			// sends 'deleteLocale|12_1033;#15_1033'. The matching ...CallbackComplete function
			// then receives GetCallbackResult's reply.
			StringBuilder callbackFunction = new StringBuilder();
			callbackFunction.Append("function ExecuteCallbackFunction(commandId, arg, context) {");
			callbackFunction.Append("RenmeTo.ManageItemsRibbon.PageComponent.instance.showWorkingDialog();");
			callbackFunction.Append("var selectedItems = RenmeTo.ManageItemsRibbon.PageComponent.instance.getSelectedItemsText();");
			callbackFunction.Append("if (commandId == 'deleteAll') {");
			callbackFunction.Append(scriptManager.GetCallbackEventReference(this,
				"'deleteAll|'+selectedItems",
				"RenmeTo.ManageItemsRibbon.PageComponent.instance.deleteAllCallbackComplete", null));
			callbackFunction.Append(";} else if (commandId == 'deleteLocale') {");
			callbackFunction.Append(scriptManager.GetCallbackEventReference(this,
				"'deleteLocale|'+selectedItems",
				"RenmeTo.ManageItemsRibbon.PageComponent.instance.deleteLocaleCallbackComplete", null));
			callbackFunction.Append(";} else if (commandId == 'copyItem') {");
			callbackFunction.Append(scriptManager.GetCallbackEventReference(this,
				"'copyItem|'+selectedItems",
				"RenmeTo.ManageItemsRibbon.PageComponent.instance.copyItemCallbackComplete", null));
			callbackFunction.Append(";}");
			callbackFunction.Append(";}");
			scriptManager.RegisterClientScriptBlock(GetType(), "ExecuteCallbackFunction", callbackFunction.ToString(), true);
			// The view buttons reload the page with a View value, which OnLoad reads because the
			// reload is a first request.
			commands.Add(new SPRibbonCommand("ViewAllItemsButton_OnClick",
				"document.location.href='ManageRenmeToHelpItems.aspx?View=AllItems';", "true"));
			commands.Add(new SPRibbonCommand("ViewItemsByGroupButton_OnClick",
				"document.location.href='ManageRenmeToHelpItems.aspx?View=ByGroup';", "true"));
			commands.Add(new SPRibbonCommand("ViewItemsByScopeButton_OnClick",
				"document.location.href='ManageRenmeToHelpItems.aspx?View=ByScope';", "true"));
			commands.Add(new SPRibbonCommand("ViewItemsBySelectorButton_OnClick",
				"document.location.href='ManageRenmeToHelpItems.aspx?View=BySelector';", "true"));
			commands.Add(new SPRibbonCommand("ViewItemsByViewerButton_OnClick",
				"document.location.href='ManageRenmeToHelpItems.aspx?View=ByViewer';", "true"));

			SPRibbonScriptManager manager = new SPRibbonScriptManager();
			// With an invalid license, the error label is shown and the four menu items are
			// hidden. The loop also sets each command's enabled statement to 'false' before the
			// functions below are registered, so the ribbon shows the commands disabled.
			if (!LicenseManagement.IsLicenseValid(_license))
			{
				pageError.Visible = true;
				pageError.Text = GeneralUtilities.GetResourceString("License_GenericInvalid");
				ribbonItemsMenuEdit.Visible = false;
				ribbonItemsMenuDeleteAll.Visible = false;
				ribbonItemsMenuDeleteLocale.Visible = false;
				ribbonItemsMenuCopyItem.Visible = false;
				foreach (SPRibbonCommand cmd in commands)
				{
					cmd.EnabledStatement = "false";
				}
			}
			// Registers the client functions through which the ribbon gets the command list, asks
			// whether a command is enabled and hands a command over for handling. All three use
			// the same command list.
			manager.RegisterGetCommandsFunction(Page,
				"getRenmeToManagementCommands", commands);
			manager.RegisterCommandEnabledFunction(Page,
				"renmeToManagementCommandEnabled", commands);
			manager.RegisterHandleCommandFunction(Page,
				"handleRenmeToManagementCommand", commands);
			// Loads the page component script from the layouts folder and runs its initialize
			// call. The rev value in the script name changes the script's URL.
			CustomRibbonScriptManager.RegisterManageItemsInitializeFunction(this,
				"InitializeManageItemsPageComponent",
				resourcePath + "ZentaRel.RenmeTo/",
                "RenmeTo.ManageItemsRibbon.PageComponent.js?rev=4",
				false,
				"RenmeTo.ManageItemsRibbon.PageComponent.initialize()");
		}

        #endregion

        /// <summary>
        /// Called by ASP.NET after RaiseCallbackEvent. The reply has the form
        /// 'result|label|message', e.g. 'True|Items successfully deleted|The items were
        /// successfully deleted.'. After an empty selection the fields were never set, so the reply
        /// is '||'.
        /// </summary>
        public string GetCallbackResult()
        {
            return _commandResult + "|" + _commandResultLabel + "|" + _commandResultMessage;
        }

        /// <summary>
        /// The argument has the form 'operation|selection', and only the first two '|'-separated
        /// parts are used. Without a '|' the selection is empty. An unknown operation does nothing,
        /// which leaves the reply as '||'.
        /// </summary>
        public void RaiseCallbackEvent(string eventArgument)
        {
            string operation = eventArgument.Split('|')[0];
            string items = "";
            if (eventArgument.Contains("|"))
            {
                items = eventArgument.Split('|')[1];
            }
            if (operation == "deleteAll")
            {
                DeleteAllVersions(items);
            }
            else if (operation == "deleteLocale")
            {
                DeleteLocaleVersions(items);
            }
            else if (operation == "copyItem")
            {
                CopyItem(items);
            }
        }

        /// <summary>
        /// Deletes only the chosen locale versions. Each selected entry has the form 'id_locale',
        /// entries are joined by ';#', and 'Default' or an empty locale means 0. Example:
        /// '12_1033;#12_Default;#15_' groups as 1033 → [12] and 0 → [12, 15], with duplicate pairs
        /// dropped. Each pair then goes to DeleteListItem(id, locale).
        /// </summary>
        private void DeleteLocaleVersions(string selectedItemsText)
        {
            try
            {
                // ';#' on its own is an empty selection. Returning here leaves the result fields
                // unset.
                if (string.IsNullOrEmpty(selectedItemsText) || selectedItemsText == ";#")
                {
                    return;
                }

                var itemIdsByLocale = new Dictionary<int, List<int>>();

                var items = selectedItemsText.Split(new[] { ";#" }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string item in items)
                {
                    // A malformed entry throws here, and the catch below reports it.
                    int id = int.Parse(item.Split('_')[0]);
                    string rawLocale = item.Split('_')[1];
                    int locale = 0;
                    if (rawLocale != "" && rawLocale != "Default")
                    {
                        locale = int.Parse(rawLocale);
                    }

                    if (!itemIdsByLocale.ContainsKey(locale))
                    {
                        itemIdsByLocale.Add(locale, new List<int>());
                    }

                    if (!itemIdsByLocale[locale].Contains(id))
                    {
                        itemIdsByLocale[locale].Add(id);
                    }
                }

                foreach (int locale in itemIdsByLocale.Keys)
                {
                    foreach (int itemId in itemIdsByLocale[locale])
                    {
                        DeleteListItem(itemId, locale);
                    }
                }

                // Reached only when every pair was handled. A failure part-way keeps the deletions
                // already made, and the catch reports the exception message instead.
                _commandResult = true;
                _commandResultMessage = "The items were successfully deleted.";
                _commandResultLabel = "Items successfully deleted";
            }
            catch (Exception e)
            {
                _commandResult = false;
                _commandResultMessage = "One or more of the selected items could not be deleted: " + e.Message;
                _commandResultLabel = "Items not deleted";
            }
        }

        /// <summary>
        /// Deletes whole list items, all locale versions at once. The locale part of each entry is
        /// ignored and each id is deleted once, so '12_1033;#12_Default' deletes item 12 a single
        /// time.
        /// </summary>
        private void DeleteAllVersions(string selectedItemsText)
        {
            try
            {
                if (string.IsNullOrEmpty(selectedItemsText) || selectedItemsText == ";#")
                {
                    return;
                }

                var itemIds = new List<int>();

                var items = selectedItemsText.Split(new[] { ";#" }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string item in items)
                {
                    int id = int.Parse(item.Split('_')[0]);
                    if (!itemIds.Contains(id))
                    {
                        itemIds.Add(id);
                    }
                }

                foreach (int itemId in itemIds)
                {
                    DeleteListItem(itemId);
                }

                _commandResult = true;
                _commandResultMessage = "The items were successfully deleted.";
                _commandResultLabel = "Items successfully deleted";
            }
            catch (Exception e)
            {
                _commandResult = false;
                _commandResultMessage = "One or more of the selected items could not be deleted: " + e.Message;
                _commandResultLabel = "Items not deleted";
            }
        }

        /// <summary>
        /// Parses the selection like DeleteAllVersions, taking each distinct id once, and copies
        /// each item through the int overload. A failure stops the loop, keeps the copies made so
        /// far and reports the message.
        /// </summary>
        private void CopyItem(string selectedItemsText)
        {
            try
            {
                if (string.IsNullOrEmpty(selectedItemsText) || selectedItemsText == ";#")
                {
                    return;
                }

                var itemIds = new List<int>();

                var items = selectedItemsText.Split(new[] { ";#" }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string item in items)
                {
                    int id = int.Parse(item.Split('_')[0]);
                    if (!itemIds.Contains(id))
                    {
                        itemIds.Add(id);
                    }
                }

                foreach (int itemId in itemIds)
                {
                    CopyItem(itemId);
                }

                _commandResult = true;
                _commandResultMessage = "The items were successfully copied.";
                _commandResultLabel = "Items successfully copied";
            }
            catch (Exception e)
            {
                _commandResult = false;
                _commandResultMessage = "One or more of the selected items could not be copied: " + e.Message;
                _commandResultLabel = "Items not copied";
            }
        }

        /// <summary>
        /// Looks the item up by id in the current site's provider list and hands it to
        /// ExportImportUtilities.CopyItem. If the list is not found, the method returns without
        /// copying. A missing item is rethrown as InvalidOperationException with the original
        /// exception as inner exception.
        /// </summary>
        private void CopyItem(int listItemId)
        {
            var list = ZentaRel.RenmeTo.Utilities.SettingsUtilities.GetRenmeToHelpProviderList(SPContext.Current.Site);
            if (list == null)
            {
                return;
            }

            SPListItem listItem;
            try
            {
                listItem = list.GetItemById(listItemId);
            }
            catch (ArgumentException ex)
            {
                throw new InvalidOperationException("The specified list item was not found.", ex);
            }

            ExportImportUtilities.CopyItem(listItem);
        }

        /// <summary>
        /// Uses the same lookup as the copy overload, then deletes the list item together with
        /// every locale version it holds.
        /// </summary>
        private void DeleteListItem(int listItemId)
        {
            var list = ZentaRel.RenmeTo.Utilities.SettingsUtilities.GetRenmeToHelpProviderList(SPContext.Current.Site);
            if (list == null)
            {
                return;
            }

            SPListItem listItem;
            try
            {
                listItem = list.GetItemById(listItemId);
            }
            catch (ArgumentException ex)
            {
                throw new InvalidOperationException("The specified list item was not found.", ex);
            }

            listItem.Delete();
        }

        /// <summary>
        /// Removes one locale version from the item's XML field. The first Item element whose
        /// Locale attribute matches is removed, with 'Default' or an empty value counting as 0. If
        /// no Item elements remain, the whole list item is deleted; otherwise the reduced XML is
        /// written back. When nothing matches, the XML is saved unchanged.
        /// </summary>
        private void DeleteListItem(int listItemId, int locale)
        {
            var list = ZentaRel.RenmeTo.Utilities.SettingsUtilities.GetRenmeToHelpProviderList(SPContext.Current.Site);
            if (list == null)
            {
                return;
            }

            SPListItem listItem;
            try
            {
                listItem = list.GetItemById(listItemId);
            }
            catch (ArgumentException ex)
            {
                throw new InvalidOperationException("The specified list item was not found.", ex);
            }
            var xmldoc = new System.Xml.XmlDocument();
            // A null resolver stops LoadXml from resolving external resources such as DTDs.
            xmldoc.XmlResolver = null;
            // The RenmeToXml field holds one Item element per locale version; an item whose XML
            // is empty is deleted outright because there is no per-locale version left to remove.
            string xml = listItem[list.Fields.GetFieldByInternalName("RenmeToXml").Id]?.ToString();
            if (string.IsNullOrEmpty(xml))
            {
                listItem.Delete();
                return;
            }

            xmldoc.LoadXml(xml);
            // Both queries search the whole document: the first Items element anywhere and every
            // Item element anywhere.
            var itemsNode = (System.Xml.XmlElement) xmldoc.SelectSingleNode("//Items");
            System.Xml.XmlNodeList itemNodes = xmldoc.SelectNodes("//Item");
            // XML without an Items or Item element holds no locale version, so the list item is
            // deleted.
            if (itemsNode == null || itemNodes == null || itemNodes.Count == 0)
            {
                listItem.Delete();
                return;
            }

            for (int i = 0; i < itemNodes.Count; i++)
            {
                var element = (System.Xml.XmlElement) itemNodes[i];
                int elementLocale = 0;
                // Example: Locale='1033' gives 1033, while Locale='Default' matches a request for
                // locale 0. Any other non-numeric value throws, and the caller's catch reports it.
                if (element.GetAttribute("Locale") != "Default" &&
                    element.GetAttribute("Locale") != "")
                {
                    elementLocale = int.Parse(element.GetAttribute("Locale"));
                }
                if (elementLocale == locale)
                {
                    itemsNode.RemoveChild(element);
                    // Only the first matching version is removed.
                    break;
                }
            }

            // if there are no other items
            itemNodes = xmldoc.SelectNodes("//Item");
            if (itemsNode == null || itemNodes == null || itemNodes.Count == 0)
            {
                listItem.Delete();
                return;
            }

            // The reduced XML replaces the field value, and Update saves the change to the list.
            listItem[list.Fields.GetFieldByInternalName("RenmeToXml").Id] = xmldoc.OuterXml;
            listItem.Update();
        }
    }
}
