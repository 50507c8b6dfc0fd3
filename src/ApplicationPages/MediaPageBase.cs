using System;
using System.Web;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.WebControls;
using ZentaRel.RenmeTo.Data;
using ZentaRel.RenmeTo.Utilities;

namespace ZentaRel.RenmeTo.ApplicationPages
{
    /// <summary>
    /// Shows the help item that RibbonBuilder's media URL names (ItemId, ListId, WebId, SiteId, Locale) in its
    /// viewer: a video, an image, or else a link; and a link that opens the page in a window of its own.
    /// </summary>
    public class MediaPageBase : LayoutsPageBase
    {
        protected Literal pageTitleLiteral;
        protected Literal titleLiteral;
        protected PlaceHolder viewerPlaceHolder;
        protected HyperLink popOutLink;

        protected void Page_Load(object sender, EventArgs e)
        {
            var query = Request.QueryString;
            var item = RibbonItem.GetRibbonItem(int.Parse(query["ItemId"]), new Guid(query["ListId"]), new Guid(query["WebId"]), new Guid(query["SiteId"]), int.Parse(query["Locale"]));
            pageTitleLiteral.Text = HttpUtility.HtmlEncode(GeneralUtilities.GetResourceString("MediaPage_PageTitle"));
            if (item == null)
            {
                return;
            }

            titleLiteral.Text = HttpUtility.HtmlEncode(item.Title);
            string link = HttpUtility.HtmlAttributeEncode(item.Link);
            switch (item.Viewer.ToLowerInvariant())
            {
                case "image":
                    viewerPlaceHolder.Controls.Add(new Literal { Text = $"<img src=\"{link}\" alt=\"{HttpUtility.HtmlAttributeEncode(item.Title)}\" style=\"max-width:100%\" />" });
                    break;
                case "defaultvideo":
                case "silverlight":
                case "flash":
                    viewerPlaceHolder.Controls.Add(new Literal { Text = $"<video src=\"{link}\" controls=\"controls\" autoplay=\"autoplay\" width=\"{Constants.DefaultMediaPageWidth - 25}\"></video>" });
                    break;
                default:
                    viewerPlaceHolder.Controls.Add(new HyperLink { NavigateUrl = item.Link, Text = HttpUtility.HtmlEncode(item.Title), Target = "_blank" });
                    break;
            }

            // The pop-out link opens this page outside the dialog; a popped-out page has none.
            popOutLink.Visible = query["PopOut"] != "true";
            popOutLink.Text = HttpUtility.HtmlEncode(GeneralUtilities.GetResourceString("MediaPage_PopOutLink"));
            popOutLink.NavigateUrl = Request.RawUrl.Replace("IsDlg=1", "IsDlg=0") + "&PopOut=true";
        }
    }
}
