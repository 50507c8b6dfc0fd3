// Stand-in for SharePoint's web part zone and tool pane (Microsoft.SharePoint.WebPartPages.WebPartZone); not
// Microsoft's code. Mono's System.Web has web parts but no WebPartManager or zones, so this zone holds the parts
// of its ZoneTemplate itself and, when the page is opened with the tool pane (?ToolPaneView=2), shows after each
// editable part the editor parts it supplies (IWebEditable.CreateEditorParts).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;

namespace Microsoft.SharePoint.WebPartPages
{
    [ParseChildren(true)]
    [PersistChildren(false)]
    public class WebPartZone : Control, INamingContainer
    {
        private readonly Dictionary<WebPart, EditorPartCollection> _editors = new Dictionary<WebPart, EditorPartCollection>();

        public string Title { get; set; }

        [PersistenceMode(PersistenceMode.InnerProperty)]
        [TemplateInstance(TemplateInstance.Single)]
        public ITemplate ZoneTemplate { get; set; }

        public IEnumerable<WebPart> WebParts => Controls.OfType<WebPart>();

        protected override void OnInit(EventArgs e)
        {
            ZoneTemplate?.InstantiateIn(this);
            base.OnInit(e);
        }

        // Editor parts are not put in the control tree (Mono's EditorPart refuses to render outside an editor
        // zone); they are given the page and their controls here, before the page renders its scripts.
        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            if (Page.Request.QueryString["ToolPaneView"] != "2")
                return;
            foreach (var part in WebParts.OfType<IWebEditable>())
            {
                var editors = part.CreateEditorParts();
                if (editors == null)
                    continue;
                foreach (EditorPart editor in editors)
                {
                    editor.Page = Page;
                    editor.SyncChanges();
                }
                _editors[(WebPart)part] = editors;
            }
        }

        protected override void Render(HtmlTextWriter writer)
        {
            writer.Write("<div class=\"ms-webpart-zone\" id=\"{0}\">", ClientID);
            foreach (WebPart part in WebParts)
            {
                writer.Write("<div class=\"ms-webpartzone-cell\"><h2 class=\"ms-webpart-titleText\">{0}</h2>", HttpUtility.HtmlEncode(part.Title));
                RenderContents(part, writer);
                writer.Write("</div>");
                if (!_editors.TryGetValue(part, out var editors))
                    continue;
                writer.Write("<div class=\"ms-ToolPaneOuter\">");
                foreach (EditorPart editor in editors)
                {
                    writer.Write("<h3 class=\"ms-TPHeader\">{0}</h3>", HttpUtility.HtmlEncode(editor.Title));
                    RenderContents(editor, writer);
                }
                writer.Write("</div>");
            }
            writer.Write("</div>");
        }

        // The zone draws each part's frame; Mono's WebPart cannot render its own (its Direction is not implemented).
        private static void RenderContents(Part part, HtmlTextWriter writer)
        {
            foreach (Control child in part.Controls)
                child.RenderControl(writer);
        }
    }
}
