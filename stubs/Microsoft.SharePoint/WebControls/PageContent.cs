// Stand-in for SharePoint's page-content helpers in Microsoft.SharePoint.WebControls (SPPageContentManager, ScriptLink,
// CssRegistration, DelegateControl, AllowFraming, MdsCompliantAttribute) (called members only); not Microsoft's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Xml;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint.WebControls
{
    public static class SPPageContentManager
    {
        public static void RegisterClientScriptBlock(Control control, Type type, string key, string script) =>
            PageOf(control).ClientScript.RegisterClientScriptBlock(type, key, script, true);

        public static void RegisterClientScriptInclude(Control control, Type type, string key, string url) =>
            PageOf(control).ClientScript.RegisterClientScriptInclude(type, key, url);

        private static Page PageOf(Control control) => control as Page ?? control.Page;
    }

    public class ScriptLink : Control
    {
        // Both load the script at once: a plain <script src> for /_layouts/15/<name> (or the name itself when it is a path).
        public static void RegisterScriptAfterUI(Page page, string name, bool localizable, bool defer) => Include(page, name);

        public static void RegisterOnDemand(Page page, string name, bool localizable) => Include(page, name);

        private static void Include(Page page, string name)
        {
            string url = name.StartsWith("/") ? name : "/_layouts/15/" + name;
            page.ClientScript.RegisterClientScriptInclude(typeof(ScriptLink), url.ToLowerInvariant(), url);
        }
    }

    public class CssRegistration : Control
    {
        // Recorded for the current page and added to its header (or the form when there is no header) once
        // PreRender is complete, when the control tree may be changed again.
        public static void Register(string url)
        {
            var page = HttpContext.Current?.Handler as Page
                ?? throw new InvalidOperationException("CssRegistration.Register needs a page request.");
            var urls = page.Items[typeof(CssRegistration)] as List<string>;
            if (urls == null)
            {
                urls = new List<string>();
                page.Items[typeof(CssRegistration)] = urls;
                page.PreRenderComplete += (sender, e) => AddLinks(page, urls);
            }
            if (!urls.Contains(url))
                urls.Add(url);
        }

        private static void AddLinks(Page page, List<string> urls)
        {
            foreach (string url in urls)
            {
                if (page.Header != null)
                {
                    var link = new HtmlLink { Href = url };
                    link.Attributes["rel"] = "stylesheet";
                    link.Attributes["type"] = "text/css";
                    page.Header.Controls.Add(link);
                }
                else
                {
                    page.ClientScript.RegisterClientScriptBlock(typeof(CssRegistration), url,
                        "<link rel=\"stylesheet\" type=\"text/css\" href=\"" + HttpUtility.HtmlAttributeEncode(url) + "\" />", false);
                }
            }
        }
    }

    // Loads the controls that active features register for ControlId through <Control> elements, in Sequence order:
    // farm features, then those of the context site's web application and site.
    public class DelegateControl : Control
    {
        public string ControlId { get; set; }

        // Stand-in default is true (every registered control is loaded); false keeps only the lowest Sequence.
        public bool AllowMultipleControls { get; set; } = true;

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            var elements = new List<KeyValuePair<int, XmlElement>>();
            foreach (SPFeature feature in ActiveFeatures())
            {
                foreach (SPElementDefinition element in feature.Definition.GetElementDefinitions(CultureInfo.InvariantCulture))
                {
                    if (element.ElementType != "Control" || !(element.XmlDefinition is XmlElement xml) || xml.GetAttribute("Id") != ControlId)
                        continue;
                    int sequence;
                    if (!int.TryParse(xml.GetAttribute("Sequence"), out sequence))
                        sequence = int.MaxValue;
                    elements.Add(new KeyValuePair<int, XmlElement>(sequence, xml));
                }
            }
            foreach (XmlElement xml in elements.OrderBy(x => x.Key).Select(x => x.Value).Take(AllowMultipleControls ? int.MaxValue : 1))
            {
                string src = xml.GetAttribute("ControlSrc");
                Controls.Add(src.Length > 0
                    ? Page.LoadControl(src)
                    : (Control)Activator.CreateInstance(Type.GetType(xml.GetAttribute("ControlClass") + ", " + xml.GetAttribute("ControlAssembly"), true)));
            }
        }

        internal static IEnumerable<SPFeature> ActiveFeatures()
        {
            SPSite site = SPContext.Current?.Site;
            foreach (SPFeatureCollection features in new[] { SPWebService.AdministrationService?.Features, site?.WebApplication?.Features, site?.Features })
            {
                if (features == null)
                    continue;
                foreach (SPFeature feature in features)
                    yield return feature;
            }
        }
    }

    // SharePoint drops its X-Frame-Options header when a page holds this control; the stand-in host sends no such header.
    public class AllowFraming : Control
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class MdsCompliantAttribute : Attribute
    {
        public MdsCompliantAttribute(bool isCompliant)
        {
            IsCompliant = isCompliant;
        }

        public bool IsCompliant { get; }
    }
}
