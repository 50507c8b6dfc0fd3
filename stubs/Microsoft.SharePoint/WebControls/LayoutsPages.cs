// Stand-in for SharePoint's layouts page bases (Microsoft.SharePoint.WebControls, Microsoft.SharePoint.ApplicationPages),
// SPLongOperation and SPControl (called members only); not Microsoft's code.
using System;
using System.Web;
using System.Web.UI;
using Microsoft.SharePoint.Utilities;

namespace Microsoft.SharePoint.WebControls
{
    public class UnsecuredLayoutsPageBase : Page
    {
        // The page's context site and web (SPContext is set per request by the host).
        public new SPSite Site => SPContext.Current?.Site;

        public SPWeb Web => SPContext.Current?.Web;

        protected bool IsDialogMode => Request.QueryString["IsDlg"] == "1";

        protected virtual bool RequireSiteAdministrator => false;

        // Set by the page directive. SharePoint resolves ~masterurl/default.master (and custom.master) to the web's
        // master page; the stand-in's is the web root's default.master.
        public string DynamicMasterPageFile { get; set; }

        // The rights check runs before any page code; a user who lacks the rights gets 403.
        protected override void OnPreInit(EventArgs e)
        {
            if (DynamicMasterPageFile != null)
                MasterPageFile = DynamicMasterPageFile.StartsWith("~masterurl/", StringComparison.OrdinalIgnoreCase) ? "~/default.master" : DynamicMasterPageFile;
            if (SPContext.Current?.Web == null)
                throw new InvalidOperationException("This page needs a SharePoint context (SPContext.Current) for its site.");
            if (!HasRequiredRights())
            {
                Response.Clear();
                Response.StatusCode = 403;
                Response.ContentType = "text/plain";
                Response.Write("Access denied. You do not have permission to perform this action or access this resource.");
                Response.End();
            }
            base.OnPreInit(e);
        }

        internal virtual bool HasRequiredRights() => !RequireSiteAdministrator || Web.CurrentUser.IsSiteAdmin;
    }

    public class LayoutsPageBase : UnsecuredLayoutsPageBase
    {
        protected virtual SPBasePermissions RightsRequired =>
            SPBasePermissions.Open | SPBasePermissions.ViewPages | SPBasePermissions.ViewFormPages;

        internal override bool HasRequiredRights() => base.HasRequiredRights() && Web.DoesUserHavePermissions(RightsRequired);
    }

    public class SPLongOperation : IDisposable
    {
        private readonly Page _page;

        public SPLongOperation(Page page)
        {
            _page = page;
        }

        public string LeadingHTML { get; set; }

        // SharePoint streams a "please wait" page here; the stand-in writes nothing and lets End/EndScript answer.
        public void Begin()
        {
        }

        public void End(string url) => _page.Response.Redirect(url);

        public void End(string url, SPRedirectFlags flags, HttpContext context, string queryString)
        {
            if (!string.IsNullOrEmpty(queryString))
                url += (url.Contains("?") ? "&" : "?") + queryString;
            SPUtility.Redirect(url, flags, context);
        }

        public void EndScript(string script)
        {
            HttpResponse response = _page.Response;
            response.Clear();
            response.ContentType = "text/html";
            response.Write("<html><body><script type=\"text/javascript\">" + script + "</script></body></html>");
            // The response holds only this: the page renders nothing more. SharePoint ends the response here; under Mono
            // that thread abort, once it passed a caller's catch block, struck the thread again in a later request.
            _page.Controls.Clear();
            HttpContext.Current.ApplicationInstance.CompleteRequest();
        }

        public void Dispose()
        {
        }
    }

    public class SPControl : Control
    {
        // The context is the request's (HttpContext.Current), as SPContext.Current keeps it there.
        public static void SetContextSite(HttpContext context, SPSite site) => SPContext.Current = SPContext.GetContext(site.RootWeb);

        public static void SetContextWeb(HttpContext context, SPWeb web) => SPContext.Current = SPContext.GetContext(web);
    }
}

namespace Microsoft.SharePoint.ApplicationPages
{
    public class OperationsPage : Microsoft.SharePoint.WebControls.LayoutsPageBase
    {
    }
}
