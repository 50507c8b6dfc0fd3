/*
 * Exposes a grid page's data to ASP.NET data binding through a single cached
 * GridViewDataSourceView. GetView creates that view on the first request, using whatever view name
 * is passed, and returns the same instance afterwards. The filter expression is stored on the page
 * rather than on the control. TotalRowCount reports zero until a view exists; after that it asks
 * the view, which may trigger the first data load.
 */
using System.Collections;
using Microsoft.SharePoint;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web;
using Microsoft.SharePoint.WebControls;

namespace ZentaRel.RenmeTo.GridView {

    public class GridViewDataSourceControl : DataSourceControl {

        private GridViewPageBase _page;
        private GridViewDataSourceView _view;
        private static string[] _viewNames = new string[] { "tableView" };

        internal GridViewDataSourceControl(GridViewPageBase page) {
            _page = page;

        }

        protected override DataSourceView GetView(string viewName) {
            if (_view == null) {
                _view = new GridViewDataSourceView(this, viewName, this.Context);
            }
            return _view;
        }

        protected override ICollection GetViewNames() {
            return _viewNames;
        }

        /// <summary>
        /// The filter expression applied to the DataSource
        /// </summary>
        public string FilterExpression {
            get {
                return _page.FilterExpression;
            }
            set {
                _page.FilterExpression = value;
            }
        }

        internal GridViewPageBase GridViewPage {
            get {
                return _page;
            }
        }

        internal GridViewDataSourceView CurrentView {
            get {
                return _view;
            }
        }

        internal int TotalRowCount {
            get {
                if (_view == null) {
                    return 0;
                }
                return _view.GetRowCount();
            }
        }
    }
}
