/*
 * Provides a base for SharePoint layouts pages that show rows in an SPGridView with sorting,
 * filtering and paging. OnInit adds a GridViewDataSourceControl built with this page and points
 * the grid at it, while subclasses supply the rows through FillDataTable and the allowed column
 * names through GetColumnNames. On the first request OnLoad reads sort and filter settings from
 * the query string, accepts only known column names, stores them in ViewState and pushes them into
 * the grid's non-public state by reflection. On every load the sort settings are restored from
 * ViewState before binding, so GridViewItemList must be assigned before OnInit runs.
 */
using System;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using ZentaRel.RenmeTo.Utilities;

namespace ZentaRel.RenmeTo.GridView
{
    public abstract class GridViewPageBase : LayoutsPageBase
    {
        /// <summary>
        /// ViewState keys under which sort column, sort direction and filter expression survive
        /// postbacks.
        /// </summary>
        protected string ViewStatePropertySortColumn = "Sort";
        protected string ViewStatePropertySortDirection = "SortDirection";
        protected string ViewStatePropertyFilterExpression = "FilterExp";

        private GridViewDataSourceControl _dataSource;
        private Microsoft.SharePoint.WebControls.SPGridView _gridView;
        private Microsoft.SharePoint.WebControls.SPGridViewPager _gridViewPager;
        private string _sortColumn;
        private SortDirection _sortDirection;

        /// <summary>
        /// member function which inheriting classes must implement in order to populate GridView data table from
        /// the data-source.
        /// </summary>
        public abstract void FillDataTable(DataTable table);

        /// <summary>
        /// Used to populate GridView item list
        /// </summary>
        public abstract string[] GetColumnNames();

        /// <summary>
        /// This method should be overridden for populating a GridView data table, which have columns that are not
        /// part of the data source
        /// </summary>
        public virtual void AddCustomFilterDataToDataTable(DataTable table, string filterField)
        {
            // The default ignores filterField and fills the whole table.
            FillDataTable(table);
        }

        protected override void OnInit(EventArgs e)
        {
            // create gridView items list data source

            GridViewDataSourceControl dsControl = new GridViewDataSourceControl(this)
            {
                FilterExpression = "", 
                ID = "MangeRenmeToHelpItemsDS"
            };

            // The control is added to the page so the grid can resolve it by DataSourceID when it
            // binds.
            Controls.Add(dsControl);
           
            _dataSource = dsControl;
            // Throws a NullReferenceException if GridViewItemList has not been set by this point.
            _gridView.DataSourceID = dsControl.ID;

            base.OnInit(e);
        }


        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // Event subscriptions are not kept between requests, so the header handler is attached
            // on every load, postbacks included.
            _gridView.RowDataBound += new GridViewRowEventHandler(OnRowDataBound);
            if (!Page.IsPostBack)
            {
                // parse sort column from query string
                if (!string.IsNullOrEmpty(Request.QueryString["SortColumn"]))
                {
                    var columns = GetColumnNames();
                    // The match ignores case, so SortColumn=title is accepted for a column named
                    // Title, and the query string's own casing is stored.
                    if (columns.Any(c => c.ToLower() == Request.QueryString["SortColumn"].ToLower()))
                    {
                        this.ViewState[ViewStatePropertySortColumn] = this.Request.QueryString["SortColumn"];
                        _sortColumn = (string)this.ViewState[ViewStatePropertySortColumn];
                    }
                }

                // parse sort direction from query string
                if (!string.IsNullOrEmpty(Request.QueryString["SortDirection"]))
                {
                    try
                    {
                        // Enum.Parse is case-sensitive here, so "Descending" works but "desc"
                        // throws; the exception is swallowed and the direction keeps its previous
                        // value, Ascending by default.
                        _sortDirection = (SortDirection)Enum.Parse(typeof(SortDirection), this.Request.QueryString["SortDirection"]);
                        this.ViewState[ViewStatePropertySortDirection] = _sortDirection;
                    }
                    catch { }
                }

                // parse filter column from query string
                string filterField = FilterColumn;
                // Starts from the grid's current filter so SetGridFilterState writes the existing
                // values back when the query string gives none.
                string filterValue = FilterValue;
                if (!string.IsNullOrEmpty(Request.QueryString["FilterColumn"]))
                {
                    var columns = GetColumnNames();
                    if (columns.Any(c => c.ToLower() == Request.QueryString["FilterColumn"].ToLower()))
                    {
                        filterField = Request.QueryString["FilterColumn"];

                        if (!string.IsNullOrEmpty(Request.QueryString["FilterValue"]))
                            filterValue = Request.QueryString["FilterValue"];

                        // Single quotes are doubled for the row filter literal, so O'Brien becomes
                        // O''Brien; going through the FilterExpression setter also resets the page
                        // index and applies the filter.
                        FilterExpression = string.Format(_gridView.FilteredDataSourcePropertyFormat, (filterValue ?? string.Empty).Replace("'", "''"), filterField);
                    }
                }

                // set the filter state
                SetGridFilterState(filterField, filterValue, _sortColumn, _sortDirection);
            }

            // Reloaded on every request, so a sort column accepted from the query string on first
            // load and one chosen on a postback are handled the same way; it is null if none was
            // ever stored.
            _sortColumn = (string)this.ViewState[ViewStatePropertySortColumn];
            object sortDir = this.ViewState[ViewStatePropertySortDirection];
            if (sortDir != null)
                _sortDirection = (SortDirection)sortDir;

            if (FillDataOnInitialLoad)
                RefreshDataGrid();
        }

        public void RefreshDataGrid()
        {
            _gridView.DataBind();
            UpdatePagerVisibility();
        }

        public void SortGridView(GridViewSortEventArgs e)
        {
            if (e == null)
            {
                throw new SPException("An unexpected error occurred.");
            }

            // When the same column is sorted again only the direction changes, taken from the
            // event rather than toggled here.
            if (!string.IsNullOrEmpty(_sortColumn) && e.SortExpression == _sortColumn)
            {
                // if column is already sorted, change direction.
                _sortDirection = e.SortDirection;
                this.ViewState[ViewStatePropertySortDirection] = _sortDirection;
                
            }
            else
            {
                // sort in the new column, in the direction the event gives.
                _sortColumn = e.SortExpression;
                _sortDirection = e.SortDirection;

                this.ViewState[ViewStatePropertySortColumn] = _sortColumn;
                this.ViewState[ViewStatePropertySortDirection] = _sortDirection;
            }

            // Any change of sort returns the grid to its first page.
            _gridView.PageIndex = 0;

            if (FillDataOnChange)
                RefreshDataGrid();
        }

        public void UpdatePagerVisibility()
        {
            if (_gridViewPager != null)
                _gridViewPager.Visible = this.TotalRowCount > _gridView.PageSize;
        }

        #region Properties

        public virtual bool FillDataOnChange { get { return true; } }
        public virtual bool FillDataOnInitialLoad { get { return true; } }
        public string FilterExpression
        {
            get
            {
                // Null until a filter has been set.
                return (string)this.ViewState[this.ViewStatePropertyFilterExpression];
            }
            set
            {
                // Unchanged values are skipped so the page index is not reset needlessly.
                if (!string.Equals(this.FilterExpression, value, StringComparison.Ordinal))
                {
                    this.ViewState[this.ViewStatePropertyFilterExpression] = value;

                    _gridView.PageIndex = 0;

                    // If the data source already holds a DataView, the filter is applied to it at
                    // once instead of waiting for the next select.
                    if (_dataSource != null && _dataSource.CurrentView != null && _dataSource.CurrentView.DataView != null)
                        _dataSource.CurrentView.DataView.RowFilter = value;

                    // Clearing the filter also resets the grid's internal filter and sort state.
                    if (string.IsNullOrEmpty(value))
                        ClearGridFilterState();
                }
            }
        }

        #endregion


        #region Non public methods

        private void ClearGridFilterState()
        {
            // Resets the grid's internal sort to no column and Ascending, but leaves _sortColumn
            // and the sort values in ViewState as they are.
            SetGridFilterState(string.Empty, string.Empty, string.Empty, SortDirection.Ascending);
        }

        private void SetGridFilterState(string filterFieldName, string filterFieldValue, string sortColumn, SortDirection sortDirection)
        {
            // Called from OnLoad before the grid may be safe to use, so a missing grid is ignored.
            if (_gridView == null)
                return;

            try
            {
                // These members are non-public, so they are reached by reflection; if one is not
                // found the lookup returns null, the Invoke call throws, and the error is logged
                // instead of breaking the page.
                _gridView.GetType().GetMethod(@"SetFilterFieldName", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.NonPublic).Invoke(_gridView, new string[] { filterFieldName });
                _gridView.GetType().GetMethod(@"SetFilterFieldValue", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.NonPublic).Invoke(_gridView, new string[] { filterFieldValue });
                typeof(System.Web.UI.WebControls.GridView).GetProperty(@"SortExpressionInternal", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.FlattenHierarchy).SetValue(_gridView, sortColumn, null);
                typeof(System.Web.UI.WebControls.GridView).GetProperty(@"SortDirectionInternal", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.FlattenHierarchy).SetValue(_gridView, sortDirection, null);
                // The filter field and value are also written as attributes on the grid's rendered
                // element.
                _gridView.Attributes.Add("filterFieldName", this._gridView.FilterFieldName);
                _gridView.Attributes.Add("filterFieldValue", this._gridView.FilterFieldValue);
                // Setting RequiresDataBinding makes the grid bind again before it renders, so the
                // new filter and sort take effect.
                _gridView.GetType().GetProperty(@"RequiresDataBinding", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.FlattenHierarchy).SetValue(_gridView, true, null);
            }
            catch (Exception ex)
            {
                LoggingService.LogError(LoggingCategories.General, "Unable to clear grid filter.", ex);
            }
        }

        protected virtual void OnRowDataBound(object sender, GridViewRowEventArgs e)
        {
            // Only the header row gets the filter icon.
            if (sender == null || e.Row.RowType != DataControlRowType.Header) return;

            // find a column
            var grid = sender as SPGridView;
            // Without an active filter field there is nothing to mark.
            if (string.IsNullOrEmpty(grid.FilterFieldName)) return;

            for (int i = 0; i < grid.Columns.Count; i++)
            {
                DataControlField column = grid.Columns[i];
                // Columns are matched by SortExpression, not by header text.
                if (column.SortExpression == grid.FilterFieldName)
                {
                    // add filter image
                    Image img = new Image();
                    // The icon URL is built from the current site collection URL, so this needs a
                    // SharePoint request context.
                    img.ImageUrl = SPUrlUtility.CombineUrl(SPContext.Current.Site.Url, @"_layouts/images/filter.gif");
                    img.Style[HtmlTextWriterStyle.MarginLeft] = "2px";

                    // header text
                    var headerText = new Literal();
                    headerText.Text = column.HeaderText;

                    // header container
                    var header = new PlaceHolder();
                    header.Controls.Add(headerText);
                    header.Controls.Add(img);

                    // create new header item
                    e.Row.Cells[i].Controls[0].Controls.Add(header);
                    break;
                }
            }
        }

        #endregion


        #region Properties
        public SPGridView GridViewItemList
        {
            get { return _gridView; }
            set { _gridView = value; }
        }

        public SPGridViewPager GridViewPager
        {
            get { return _gridViewPager; }
            set { _gridViewPager = value; }
        }

        public string SortColumn
        {
            get { return _sortColumn; }
        }

        public SortDirection SortDirection
        {
            get { return _sortDirection; }
        }

        public string FilterColumn
        {
            // Both filter properties read the grid directly and throw if GridViewItemList is
            // unset.
            get { return _gridView.FilterFieldName; }
        }

        public string FilterValue
        {
            get { return _gridView.FilterFieldValue; }
        }

        public int TotalRowCount
        {
            get 
            {
                // Before OnInit has created the data source, the count is zero, which keeps the
                // pager hidden.
                if (_dataSource == null)
                {
                    return 0;
                }
                return _dataSource.TotalRowCount; 
            }
        }

        #endregion
    }
}
