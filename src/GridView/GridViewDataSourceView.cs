/*
 * Supplies the grid's rows from a DataTable filled by the owning page, then sorted, filtered and
 * paged. Select builds and fills the table once per view instance and caches its DefaultView.
 * GetEnumerator and TotalRowCount call Select themselves when nothing is cached yet, so whichever
 * of them runs first loads the data. FillDataTable takes a search text from an ASP.NET callback
 * parameter when one is present, and GetEnumerator passes a page-sized index range to
 * GridViewDataEnumerator.
 */
using System.Collections;
using System.Data;
using Microsoft.SharePoint;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web;
using System;
using Microsoft.SharePoint.WebControls;
using System.Text;

namespace ZentaRel.RenmeTo.GridView {

    internal class GridViewDataSourceView : DataTableDataSourceView, IEnumerable {

        private DataView _dv;
        private GridViewDataSourceControl _owner;

        internal GridViewDataSourceView(GridViewDataSourceControl owner, string viewName, HttpContext context)
            : base(owner, viewName, context) {
            _owner = owner;
        }

        /// <summary>
        /// Produces DataView sort syntax, e.g. column "Title" descending becomes "Title desc".
        /// </summary>
        private static string BuildSortExpression(string sortColumn, SortDirection direction) {
            if (direction == SortDirection.Ascending) {
                return sortColumn;
            }
            else {
                return sortColumn + " desc";
            }
        }

        //This method replaces single quotes in the evaluation expression to prevent a crash
        private static string EscapeExpression(string expr) {
            // Every quote strictly between the first and the last quote is replaced by a CONVERT
            // call that yields the character, while the outer pair stays as the literal's
            // delimiters; e.g. Title = 'Bob's' becomes Title = 'Bob' + CONVERT(39, 'System.Char')
            // + 's'. Text with fewer than two quotes is returned unchanged.
            int idxLeft = expr.IndexOf('\'');

            int idxRight = expr.LastIndexOf('\'');
            int idxMiddle = expr.IndexOf('\'', idxLeft + 1);
            int lastEndPosition = 0;
            if (idxLeft != -1 && idxRight > idxLeft) {
                StringBuilder sb = null;
                while (idxMiddle < idxRight && idxMiddle != -1) {
                    if (sb == null) {
                        sb = new StringBuilder(expr.Substring(0, idxMiddle));
                    }
                    else if (idxMiddle > (lastEndPosition + 1)) {
                        sb.Append(expr.Substring(lastEndPosition + 1, idxMiddle - lastEndPosition - 1));
                    }

                    sb.Append("' + CONVERT(39, 'System.Char') + '");
                    lastEndPosition = idxMiddle;
                    idxMiddle = expr.IndexOf('\'', lastEndPosition + 1);
                }

                if (sb != null) {
                    sb.Append(expr.Substring(lastEndPosition + 1, expr.Length - (lastEndPosition + 1)));
                    return sb.ToString();
                }
            }

            return expr;
        }

        protected override void FillDataTable(DataTable table, DataSourceSelectArguments selectArguments) {
            string newSearch = null;
            // __CALLBACKPARAM is the form field ASP.NET posts during a client callback; only a
            // value that splits on ';' into exactly two parts supplies a search text, which is
            // taken from the second part.
            if (!string.IsNullOrEmpty(HttpContext.Current.Request.Form["__CALLBACKPARAM"])) {
                string[] args = HttpContext.Current.Request.Form["__CALLBACKPARAM"].Split(';');
                if (args.Length == 2) {
                    newSearch = args[1];
                }
            }

            // A search text replaces the normal fill with the page's filtered fill.
            if (!string.IsNullOrEmpty(newSearch)) {
                _owner.GridViewPage.AddCustomFilterDataToDataTable(table, newSearch);
            }
            else {
                _owner.GridViewPage.FillDataTable(table);
            }

            // During a callback the table is returned without sorting or filtering, and column
            // filtering is switched off.
            if (_owner.GridViewPage.IsCallback) {
                _owner.GridViewPage.GridViewItemList.AllowFiltering = false;
                return;
            }

            table.DefaultView.Sort = BuildSortExpression(_owner.GridViewPage.SortColumn, _owner.GridViewPage.SortDirection);
            // if the table is empty filtering does not make any sense so exit as fast as possible
            if (table.Rows.Count == 0) {
                _owner.GridViewPage.GridViewItemList.AllowFiltering = false;
                return;
            }

            // The escaped expression becomes the RowFilter, so paging and row counts then see only
            // the matching rows.
            table.DefaultView.RowFilter = string.IsNullOrEmpty(_owner.FilterExpression) ? string.Empty : EscapeExpression(_owner.FilterExpression);
        }

        public IEnumerator GetEnumerator() {
            if (_dv == null) {
                Select(new DataSourceSelectArguments());
            }
            int startIndex;
            int endIndex;
            SPGridView spGridView = _owner.GridViewPage.GridViewItemList;
            // Paging applies only outside callbacks; e.g. PageIndex 2 with PageSize 10 gives rows
            // 20 to 29, and on a 25-row view the end is clipped to 25, giving rows 20 to 24.
            if (spGridView.AllowPaging && !_owner.GridViewPage.IsCallback) {
                startIndex = spGridView.PageIndex * spGridView.PageSize;
                endIndex = startIndex + spGridView.PageSize;
                if (endIndex > _dv.Count) {
                    endIndex = _dv.Count;
                }
            }
            else {
                startIndex = 0;
                endIndex = _dv.Count;
            }
            return new GridViewDataEnumerator(_dv, startIndex, endIndex);
        }

        internal int GetRowCount() {
            return TotalRowCount;
        }

        protected override IEnumerable Select(DataSourceSelectArguments selectArguments) {
            if (_dv == null) {
                // The table is filled only while nothing is cached, so later Select calls return
                // the same rows even when selectArguments differ; returning this routes
                // enumeration through GetEnumerator's paging.
                DataTable table = CreateDataTable();
                FillDataTable(table, null);
                _dv = table.DefaultView;
            }
            return this;
        }

        public DataView DataView {
            get {
                return _dv;
            }
        }

        public override bool CanPage {
            get {
                return true;
            }
        }

        public override bool CanRetrieveTotalRowCount {
            get {
                return true;
            }
        }

        public override bool CanSort {
            get {
                return true;
            }
        }

        protected override string[] ColumnNames {
            get {
                return _owner.GridViewPage.GetColumnNames();
            }
        }

        /// <summary>
        /// Counts every row that passes the RowFilter, not just those on the current page.
        /// </summary>
        protected override int TotalRowCount {
            get {
                if (_dv == null) {
                    Select(new DataSourceSelectArguments());
                }
                return _dv.Count;
            }
        }

    }
}
