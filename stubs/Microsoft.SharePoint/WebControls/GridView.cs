// Stand-in for SharePoint's SPGridView, SPGridViewPager and DataTableDataSourceView (Microsoft.SharePoint.WebControls)
// (called members only); not Microsoft's code. SPGridView renders as a plain GridView (no SharePoint filter menus).
using System.Collections;
using System.Data;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Microsoft.SharePoint.WebControls
{
    public class SPGridView : GridView
    {
        public bool AllowFiltering
        {
            get => (bool?)ViewState["AllowFiltering"] ?? false;
            set => ViewState["AllowFiltering"] = value;
        }

        public bool AllowGrouping
        {
            get => (bool?)ViewState["AllowGrouping"] ?? false;
            set => ViewState["AllowGrouping"] = value;
        }

        public string GroupField
        {
            get => (string)ViewState["GroupField"];
            set => ViewState["GroupField"] = value;
        }

        public string GroupFieldDisplayName
        {
            get => (string)ViewState["GroupFieldDisplayName"];
            set => ViewState["GroupFieldDisplayName"] = value;
        }

        public string FilteredDataSourcePropertyName
        {
            get => (string)ViewState["FilteredDataSourcePropertyName"];
            set => ViewState["FilteredDataSourcePropertyName"] = value;
        }

        // A string.Format pattern for the data source's filter: {0} = value, {1} = field (a DataView RowFilter by default).
        public string FilteredDataSourcePropertyFormat
        {
            get => (string)ViewState["FilteredDataSourcePropertyFormat"] ?? "{1} = '{0}'";
            set => ViewState["FilteredDataSourcePropertyFormat"] = value;
        }

        public string FilterFieldName => (string)ViewState["FilterFieldName"];

        public string FilterFieldValue => (string)ViewState["FilterFieldValue"];

        // Reached by reflection from the product (it sets the grid's filter state).
        private void SetFilterFieldName(string name) => ViewState["FilterFieldName"] = name;

        private void SetFilterFieldValue(string value) => ViewState["FilterFieldValue"] = value;
    }

    /// <summary>
    /// This stub renders nothing and only holds GridViewId, unlike SharePoint's pager, which draws
    /// paging links for the grid that GridViewId names.
    /// </summary>
    public class SPGridViewPager : Control
    {
        public string GridViewId { get; set; }
    }

    // A data source view over a DataTable that the subclass fills.
    public abstract class DataTableDataSourceView : DataSourceView
    {
        private DataTable _table;

        protected DataTableDataSourceView(IDataSource owner, string viewName, HttpContext context)
            : base(owner, viewName)
        {
        }

        protected virtual string[] ColumnNames => new string[0];

        protected virtual int TotalRowCount => _table == null ? 0 : _table.DefaultView.Count;

        protected DataTable CreateDataTable()
        {
            var table = new DataTable();
            foreach (string name in ColumnNames)
                table.Columns.Add(name);
            return table;
        }

        protected abstract void FillDataTable(DataTable table, DataSourceSelectArguments selectArguments);

        protected virtual IEnumerable Select(DataSourceSelectArguments selectArguments)
        {
            _table = CreateDataTable();
            FillDataTable(_table, selectArguments);
            return _table.DefaultView;
        }

        protected override IEnumerable ExecuteSelect(DataSourceSelectArguments arguments)
        {
            IEnumerable result = Select(arguments);
            if (arguments != null && arguments.RetrieveTotalRowCount)
                arguments.TotalRowCount = TotalRowCount;
            return result;
        }
    }
}
