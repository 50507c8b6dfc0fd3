/*
 * Registers client script on SharePoint pages. Two helpers define an initialization function that
 * runs a caller-supplied statement once the scripts it needs have loaded, and two show a status
 * message. The ribbon variant chains waits so that cui.js, then sp.ribbon.js, then the caller's
 * script load before the function runs. It also loads jQuery on demand and registers the function
 * for Minimal Download Strategy pages.
 */
using System;
using System.Linq;
using System.Text;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using System.Web.UI;
using Microsoft.SharePoint.Utilities;

namespace ZentaRel.RenmeTo.Utilities
{
    class CustomRibbonScriptManager
    {
        internal static void RegisterInitializeFunction(Control control, string functionName, 
                    string scriptPath, string scriptName, bool localizable, string initializeStatement)
        {
            string jqueryScriptUrl = "ZentaRel.RenmeTo/Scripts/jquery-1.10.2.min.js?rev=2";
            // The relative jQuery path is placed under the current site's layouts folder and then
            // under the site's server-relative URL, so the URL is rooted at the current site
            // collection.
            jqueryScriptUrl = SPUrlUtility.CombineUrl(GeneralUtilities.GetLayoutsFolder(SPContext.Current.Site), jqueryScriptUrl);
            jqueryScriptUrl = SPUrlUtility.CombineUrl(SPContext.Current.Site.ServerRelativeUrl, jqueryScriptUrl);

            ScriptLink.RegisterScriptAfterUI(control.Page, "CUI.js", false, true);
            ScriptLink.RegisterOnDemand(control.Page, "SP.Ribbon.js", false);
            ScriptLink.RegisterScriptAfterUI(control.Page, scriptPath + scriptName, localizable, true);
            StringBuilder outputScript = new StringBuilder();
            // Injects a script tag for the bundled jQuery only when window.renmeTojQuery is not
            // yet defined, so a page that has already set it does not load it again.
            outputScript.Append(@"
                if (typeof(window.renmeTojQuery) == 'undefined') {
                    var script = document.createElement('script');
                    script.type = 'text/javascript';
                    script.src = '" + jqueryScriptUrl + @"';
                    document.getElementsByTagName('head')[0].appendChild(script);
                }
            ");
            // The script link registered above keeps the query, but the waits below use the bare
            // file name, e.g. "ribbon.js?rev=3" becomes "ribbon.js"; a name without '?' is left as
            // is.
            if (scriptName.Contains("?"))
            {
                scriptName = scriptName.Substring(0, scriptName.IndexOf("?"));
            }

            // Prereq1 waits for sp.ribbon.js, Prereq2 then waits for the caller's script, and
            // functionName then runs initializeStatement; the final line starts this chain on
            // cui.js.
            outputScript.Append("function RenmeToLoadPrereqScripts2() { ExecuteOrDelayUntilScriptLoaded(" + functionName + ",'" + SPHttpUtility.EcmaScriptStringLiteralEncode(scriptName) + "');  }");

            outputScript.Append("function RenmeToLoadPrereqScripts1() { ExecuteOrDelayUntilScriptLoaded(RenmeToLoadPrereqScripts2,'sp.ribbon.js');  }");

            // initializeStatement is written verbatim as the function body plus a semicolon, so it
            // must be valid JavaScript.
            outputScript.AppendFormat("function {0}()", functionName);
            outputScript.Append("{");
            outputScript.AppendFormat("{0};", initializeStatement);
            outputScript.Append("}");

            if (SPContext.Current.Web.EnableMinimalDownload)
            {
                String moduleRelativeUrl = scriptPath;
                // Trims the path to start at the product folder, e.g.
                // "/_layouts/15/ZentaRel.RenmeTo/Scripts/" gives "ZentaRel.RenmeTo/Scripts/";
                // matching ignores case but keeps the original casing, and a path without that
                // folder is used whole.
                if (moduleRelativeUrl.ToLower().Contains("/zentarel.renmeto/"))
                {
                    moduleRelativeUrl = moduleRelativeUrl.Substring(moduleRelativeUrl.ToLower().IndexOf("/zentarel.renmeto/") + 1);
                }
                outputScript.Append("if (typeof(RegisterModuleInit) != 'undefined') {");
                outputScript.AppendFormat("RegisterModuleInit('{0}', {1});", moduleRelativeUrl + scriptName, functionName);
                outputScript.Append("}");

            }
            outputScript.AppendFormat("ExecuteOrDelayUntilScriptLoaded({0}, \"{1}\");\r\n", "RenmeToLoadPrereqScripts1", "cui.js");
            SPPageContentManager.RegisterClientScriptBlock(control, control.GetType(), functionName, outputScript.ToString());
        }



        /// <summary>
        /// Simpler variant with no jQuery, no ribbon wait chain and no RegisterModuleInit: the
        /// function waits only for the caller's script. The block carries its own script tag and
        /// CDATA wrapper, hence addScriptTags false.
        /// </summary>
        internal static void RegisterManageItemsInitializeFunction(Control control, string functionName,
                    string scriptPath, string scriptName, bool localizable, string initializeStatement)
        {
            ScriptLink.RegisterScriptAfterUI(control.Page, "CUI.js", false, true);
            ScriptLink.RegisterOnDemand(control.Page, "SP.Ribbon.js", false);
            ScriptLink.RegisterScriptAfterUI(control.Page, scriptPath + scriptName, localizable, true);
            StringBuilder outputScript = new StringBuilder();
            outputScript.AppendLine("<script type=\"text/javascript\" defer=\"true\">");
            outputScript.AppendLine("//<![CDATA[");
            outputScript.AppendFormat("function {0}()", functionName);
            outputScript.Append("{");
            outputScript.AppendFormat("{0};", initializeStatement);
            outputScript.Append("}");
            if (scriptName.Contains("?"))
            {
                scriptName = scriptName.Substring(0, scriptName.IndexOf("?"));
            }
            outputScript.AppendFormat("ExecuteOrDelayUntilScriptLoaded({0}, \"{1}\");\r\n", functionName, SPHttpUtility.EcmaScriptStringLiteralEncode(scriptName));
            outputScript.AppendLine("//]]");
            outputScript.Append("</script>");
            control.Page.ClientScript.RegisterClientScriptBlock(control.GetType(), functionName, outputScript.ToString(), false);
        }

        /// <remarks>
        /// message parameter should be encoded so no downstream vulnerabilities are introduced down the line
        /// </remarks>
        internal static void RegisterManageItemsStatusMessage(Control control,
                                        string label, string message, string color)
        {
            ScriptLink.RegisterScriptAfterUI(control.Page, "SP.js", false, true);

           
            StringBuilder outputScript = new StringBuilder();

            // The client object named here must already exist when the startup script runs;
            // ScriptManager's static registration also emits the script during asynchronous
            // postbacks.
            outputScript.AppendFormat(@"RenmeTo.ManageItemsRibbon.PageComponent.instance.addStatusMessage('{0}', '{1}', '{2}');", label, message, color);


            System.Web.UI.ScriptManager.RegisterStartupScript(control, control.GetType(), "statusMessage", outputScript.ToString(), true);

        }


        /// <remarks>
        /// message parameter should be encoded so no downstream vulnerabilities are introduced down the line
        /// </remarks>
        internal static void RegisterStatusMessage(Control control, 
                                        string label, string message, string color)
        {
            ScriptLink.RegisterScriptAfterUI(control.Page, "SP.js", false, true);
            StringBuilder outputScript = new StringBuilder();
            outputScript.AppendLine("<script type=\"text/javascript\" defer=\"true\">");
            outputScript.AppendLine("//<![CDATA[");
            // statusId is a page-level variable; inside these non-strict global functions, this is
            // window, so this.statusId reads and writes that variable.
            outputScript.Append("var statusId = ''; function addStatusMessage() {");
            outputScript.AppendFormat("this.statusId = SP.UI.Status.addStatus('{0}:', '{1}', true);", label, message);
            // color is lowercased on the server, so a null color throws before anything is
            // registered.
            outputScript.AppendFormat("SP.UI.Status.setStatusPriColor(this.statusId, '{0}');", color.ToLower());

            // Removes the status 15000 ms (15 seconds) after it is added, using the id stored by
            // addStatusMessage.
            outputScript.Append("setTimeout(removeStatusMessage, 15000); }");
            outputScript.Append("function removeStatusMessage() {SP.UI.Status.removeStatus(this.statusId);}");
            outputScript.AppendLine("ExecuteOrDelayUntilScriptLoaded(addStatusMessage, \"sp.js\");");
            outputScript.AppendLine("//]]");
            outputScript.Append("</script>");
            // ClientScriptManager keeps only the first startup script registered with a given type
            // and the key "statusMessage", so later messages in the same request are not shown.
            control.Page.ClientScript.RegisterStartupScript(control.GetType(), "statusMessage", outputScript.ToString(), false);

        }
    }
}
