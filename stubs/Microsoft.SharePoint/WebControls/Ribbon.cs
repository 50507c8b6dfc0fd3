// Stand-in for SharePoint's server ribbon API (Microsoft.SharePoint.WebControls SPRibbon*, Microsoft.Web.CommandUI)
// (called members only); not Microsoft's code. The ribbon is not drawn as SharePoint draws it: the stand-in writes
// what was registered with it into a hidden element so a reader can see it.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI;
using System.Xml;
using Microsoft.Web.CommandUI;

namespace Microsoft.Web.CommandUI
{
    public interface IRibbonCommand
    {
    }
}

namespace Microsoft.SharePoint.WebControls
{
    public class SPRibbon : Control
    {
        private readonly List<string> _tabs = new List<string>();
        private readonly List<string> _trimmed = new List<string>();
        private readonly List<KeyValuePair<string, string>> _extensions = new List<KeyValuePair<string, string>>();

        /// <summary>
        /// Minimized, CommandUIVisible and InitialTabId only become data- attributes on the hidden
        /// element, so they change nothing the user sees; in SharePoint they set whether the drawn
        /// ribbon starts collapsed, whether its command area shows, and which tab opens first.
        /// </summary>
        public bool Minimized { get; set; }

        public bool CommandUIVisible { get; set; } = true;

        public string InitialTabId { get; set; }

        // The page's ribbon is the SPRibbon control in the page or its master; it announces itself on Init.
        public static SPRibbon GetCurrent(Page page) => page?.Items[typeof(SPRibbon)] as SPRibbon;

        protected override void OnInit(System.EventArgs e)
        {
            base.OnInit(e);
            if (Page != null)
                Page.Items[typeof(SPRibbon)] = this;
        }

        public void MakeTabAvailable(string tabId)
        {
            if (!_tabs.Contains(tabId))
                _tabs.Add(tabId);
        }

        public bool IsTabAvailable(string tabId) => _tabs.Contains(tabId);

        /// <summary>
        /// This stub only lists the ID in the hidden element's trimmedids list, unlike SharePoint,
        /// which removes the matching control from the drawn ribbon.
        /// </summary>
        public void TrimById(string id)
        {
            if (!_trimmed.Contains(id))
                _trimmed.Add(id);
        }

        public void RegisterDataExtension(XmlNode node, string location) =>
            _extensions.Add(new KeyValuePair<string, string>(location, node.OuterXml));

        protected override void Render(HtmlTextWriter writer)
        {
            writer.Write("<div id=\"RenmeToStandInRibbon\" style=\"display:none\" data-initialtabid=\"{0}\" data-minimized=\"{1}\" data-commanduivisible=\"{2}\">",
                HttpUtility.HtmlAttributeEncode(InitialTabId ?? ""), Minimized ? "true" : "false", CommandUIVisible ? "true" : "false");
            WriteList(writer, "availabletabs", _tabs);
            WriteList(writer, "trimmedids", _trimmed);
            foreach (var extension in FeatureExtensions().Concat(_extensions))
                writer.Write("<pre class=\"dataextension\" data-location=\"{0}\">{1}</pre>",
                    HttpUtility.HtmlAttributeEncode(extension.Key), HttpUtility.HtmlEncode(extension.Value));
            writer.Write("</div>");
        }

        // The ribbon extensions of active features: CustomAction elements at CommandUI.Ribbon, each CommandUIDefinition's
        // XML at its Location, with its $Resources:File,Key; texts in the request's language.
        private static IEnumerable<KeyValuePair<string, string>> FeatureExtensions() =>
            from feature in DelegateControl.ActiveFeatures()
            from element in feature.Definition.GetElementDefinitions(CultureInfo.InvariantCulture)
            where element.ElementType == "CustomAction" && ((XmlElement)element.XmlDefinition).GetAttribute("Location") == "CommandUI.Ribbon"
            from definition in ((XmlElement)element.XmlDefinition).GetElementsByTagName("CommandUIDefinition").Cast<XmlElement>()
            select new KeyValuePair<string, string>(definition.GetAttribute("Location"), Regex.Replace(definition.InnerXml.Trim(), @"\$Resources:[^;""]+;",
                m => HttpUtility.HtmlAttributeEncode(SPResourceExpressionBuilder.GetString(m.Value.Substring(11, m.Value.Length - 12)))));

        private static void WriteList(HtmlTextWriter writer, string cssClass, List<string> items)
        {
            writer.Write("<ul class=\"" + cssClass + "\">");
            foreach (string item in items)
                writer.Write("<li>" + HttpUtility.HtmlEncode(item) + "</li>");
            writer.Write("</ul>");
        }
    }

    public class SPRibbonCommand : IRibbonCommand
    {
        public SPRibbonCommand(string id, string handlerStatement)
            : this(id, handlerStatement, "")
        {
        }

        public SPRibbonCommand(string id, string handlerStatement, string enabledStatement)
        {
            Id = id;
            HandlerStatement = handlerStatement;
            EnabledStatement = enabledStatement;
        }

        public string Id { get; }

        public string HandlerStatement { get; set; }

        public string EnabledStatement { get; set; }
    }

    // HandlerStatement holds the name of the JavaScript function that returns the menu XML.
    public sealed class SPRibbonPopulateQueryCommand : SPRibbonCommand
    {
        public SPRibbonPopulateQueryCommand(string id, string populateQueryFunction, string enabledStatement)
            : base(id, populateQueryFunction, enabledStatement)
        {
        }
    }

    // Emits the page component's command functions as real JavaScript through the page's ClientScript.
    public class SPRibbonScriptManager
    {
        public void RegisterGetCommandsFunction(Page page, string functionName, IEnumerable<IRibbonCommand> commands)
        {
            string ids = string.Join(", ", Commands(commands).Select(c => Literal(c.Id)));
            Register(page, functionName, "function " + functionName + "() { return [" + ids + "]; }");
        }

        public void RegisterCommandEnabledFunction(Page page, string functionName, IEnumerable<IRibbonCommand> commands)
        {
            var script = new StringBuilder("function " + functionName + "(commandId) {\nswitch (commandId) {\n");
            foreach (SPRibbonCommand command in Commands(commands))
                script.Append("case " + Literal(command.Id) + ": return " +
                    (string.IsNullOrEmpty(command.EnabledStatement) ? "true" : "(" + command.EnabledStatement + ")") + ";\n");
            Register(page, functionName, script.Append("}\nreturn false;\n}").ToString());
        }

        public void RegisterHandleCommandFunction(Page page, string functionName, IEnumerable<IRibbonCommand> commands)
        {
            var script = new StringBuilder("function " + functionName + "(commandId, properties, sequence) {\nswitch (commandId) {\n");
            foreach (SPRibbonCommand command in Commands(commands))
            {
                // A populate-query command answers the ribbon's request for a dynamic menu's XML.
                string body = command is SPRibbonPopulateQueryCommand
                    ? "properties.PopulationXML = " + command.HandlerStatement + "(properties);"
                    : command.HandlerStatement;
                script.Append("case " + Literal(command.Id) + ":\n" + body + "\nreturn true;\n");
            }
            Register(page, functionName, script.Append("}\nreturn false;\n}").ToString());
        }

        private static IEnumerable<SPRibbonCommand> Commands(IEnumerable<IRibbonCommand> commands) => commands.OfType<SPRibbonCommand>();

        private static string Literal(string text) => "'" + HttpUtility.JavaScriptStringEncode(text) + "'";

        private static void Register(Page page, string functionName, string script) =>
            page.ClientScript.RegisterClientScriptBlock(typeof(SPRibbonScriptManager), functionName, script, true);
    }
}
