// Stand-in for SharePoint's Microsoft.SharePoint.Publishing.WebControls.AssetUrlSelector,
// Microsoft.SharePoint.Client.Services' metadata-endpoint attribute and namespace placeholders for
// Microsoft.SharePoint.WebPartPages / .Workflow (called members only); not Microsoft's code.
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Microsoft.SharePoint.Publishing.WebControls
{
    // A "Browse..." button that asks for a URL and hands it to the ClientCallback function (url, text),
    // with an optional text box holding the URL.
    public class AssetUrlSelector : WebControl
    {
        public bool UseImageAssetPicker { get; set; }

        public string ClientCallback { get; set; }

        public bool AssetUrlTextBoxVisible { get; set; } = true;

        protected override void RenderContents(HtmlTextWriter writer)
        {
            string disabled = Enabled ? "" : " disabled=\"disabled\"";
            if (AssetUrlTextBoxVisible)
                writer.Write("<input type=\"text\" id=\"{0}_url\"{1} />", ClientID, disabled);
            string script = "var u = window.prompt('" + (UseImageAssetPicker ? "Image URL" : "URL") + "', ''); if (u) { "
                + (AssetUrlTextBoxVisible ? "document.getElementById('" + ClientID + "_url').value = u; " : "")
                + (string.IsNullOrEmpty(ClientCallback) ? "" : ClientCallback + "(u, u); ") + "}";
            writer.Write("<input type=\"button\" value=\"Browse...\" onclick=\"{0}\"{1} />", HttpUtility.HtmlAttributeEncode(script), disabled);
        }
    }
}

namespace Microsoft.SharePoint.Client.Services
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BasicHttpBindingServiceMetadataExchangeEndpointAttribute : Attribute
    {
    }
}

// Namespaces the product imports without using a type from them. Microsoft.SharePoint.Publishing and
// Microsoft.SharePoint.Client exist through their sub-namespaces above.
namespace Microsoft.SharePoint.WebPartPages
{
    public static class StandInNamespaceMarker
    {
    }
}

namespace Microsoft.SharePoint.Workflow
{
    public static class StandInNamespaceMarker
    {
    }
}
