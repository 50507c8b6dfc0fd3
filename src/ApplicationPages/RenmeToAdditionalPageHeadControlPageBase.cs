/*
 * Adds a custom tab to the SharePoint ribbon on each page, plus the client scripts that support
 * it: a tracking array of help items, the inline help loader, dialog and logging helpers, and an
 * edit-mode banner. Page_Load checks for a context, a ribbon and a valid license, then runs its
 * steps in a fixed order. AddRibbon builds the tab and returns its items, and those items feed the
 * tracking script. AddRibbon and AddInlineHelpScript can both call RegisterInitializeFunction,
 * which a per-instance flag limits to one run. Every step writes script blocks or styles into the
 * current page rather than returning markup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using ZentaRel.RenmeTo.Data;
using ZentaRel.RenmeTo.Utilities;

namespace ZentaRel.RenmeTo.ApplicationPages
{
    /// <summary>
    /// Delegate control that adds the RenmeTo tab to the page ribbon, then registers the tracking
    /// array, inline help scripts and edit-mode banner. It does nothing without a context, a ribbon
    /// or a valid license.
    /// </summary>
    [MdsCompliant(true)]
    public class RenmeToAdditionalPageHeadControlPageBase : UserControl
    {
        /// <summary>
        /// Set by the first call to RegisterInitializeFunction. Later calls from AddRibbon or
        /// AddInlineHelpScript on the same control instance then do nothing, so the page component
        /// and media scripts are registered only once.
        /// </summary>
        private bool _isRegisterInitializeFunctionCalled;

        /// <summary>
        /// Any exception from the steps below is logged and not rethrown, so a failure here leaves
        /// the page rendering without the tab or scripts instead of failing the request.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            try
            {
                if (SPContext.Current == null)
                {
                    return;
                }

                var ribbon = SPRibbon.GetCurrent(Page);
                if (ribbon == null)
                {
                    return;
                }

                using (new SPMonitoredScope("RenmeTo Ribbon Delegate Control - Page_Load()"))
                {
                    var license = LicenseManagement.GetCachedLicense();
                    if (!LicenseManagement.IsLicenseValid(license))
                    {
                        return;
                    }

                    // AddRibbon must run first because its returned items are what the tracking
                    // array is built from. An empty list, for example an Express license off a
                    // provider site, produces an empty tracking array.
                    var ribbonItems = AddRibbon(license, ribbon);
                    AddHelpItemIDsForTracking(ribbonItems);
                    AddInlineHelpScript();
                    AddEditModePanel();
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError(LoggingCategories.General, ex);
            }
        }

        /// <summary>
        /// Runs only in edit mode. The generated script checks for an existing element with id
        /// renmeto_editmode, so running it more than once adds only one banner, which is inserted
        /// as the first child of the body.
        /// </summary>
        private void AddEditModePanel()
        {
            if (SettingsUtilities.IsInEditMode() == false)
            {
                return;
            }

            var title = GeneralUtilities.GetResourceString("RenmeToEditModeTitle");
            var body = GeneralUtilities.GetResourceString("RenmeToEditModeBody");

            var script =
            $@"if (document.getElementById('renmeto_editmode') == null) {{var renmeToEditModePanel = document.createElement('div');renmeToEditModePanel.innerHTML = '<div id=""renmeto_editmode"" role=""alert"" aria-live=""polite"" aria-relevant=""all""><div style=""background: rgb(248, 212, 212); padding: 12px 14px 6px; border: 1px solid rgb(245, 166, 167); color: rgb(76, 76, 76); font-family: \'Segoe UI\', Tahoma, sans-serif; font-size: 13px; min-height: 24px;""><span id=""renmeto_editmode_title"" style=""font-weight:bold"">{title}</span><span id=""renmeto_editmode_body"" style=""padding-left: 10px;"">{body}</span></div></div>';document.body.insertBefore(renmeToEditModePanel.childNodes[0], document.body.childNodes[0]);}}";
            // The key includes ClientID, so two instances of this control each register their own
            // startup script. The id check inside the script still keeps the banner to one copy.
            ScriptManager.RegisterStartupScript(this.Page, GetType(), ClientID + "RenmeToEditModePanel", script, true);
        }

        private void AddHelpItemIDsForTracking(List<RibbonItem> ribbonItems)
        {
            var script = GetHelpItemIDsForTrackingScript(ribbonItems, false, false);
            SPPageContentManager.RegisterClientScriptBlock(Page, GetType(), "HelpItemIdsForTracking", script);
        }

        /// <summary>
        /// Builds JavaScript that appends the items, as JSON, to a global array, sets the inline
        /// help flag, and loads moment.js if it is absent. Items with an empty UniqueId or a
        /// duplicate UniqueId are skipped, and in edit mode every item is skipped, so the JSON
        /// becomes an empty array. Example: items with ids A, A, B and Empty produce two entries, A
        /// with Id 10001 and B with Id 10002.
        /// </summary>
        internal static string GetHelpItemIDsForTrackingScript(List<RibbonItem> ribbonItems, bool isFromWebPart, bool overrideRibbon)
        {
            var inlineHelpItems = new List<InlineHelpItem>();
            // Incremented before each use, so the first kept item gets 10001.
            var id = 10000;
            var isInEditMode = SettingsUtilities.IsInEditMode();

            foreach (var ribbonItem in ribbonItems)
            {
                // Ignore items without unique IDs or if we are in edit mode.
                if (ribbonItem.UniqueId == Guid.Empty || isInEditMode)
                {
                    continue;
                }

                // Ignore helpers whose unique ID has already been added.
                if (inlineHelpItems.Any(i => i.UniqueId == ribbonItem.UniqueId))
                {
                    continue;
                }

                id++;
                inlineHelpItems.Add(new InlineHelpItem(ribbonItem) { Id = id });
            }

            var serializer = new JavaScriptSerializer();
            var json = serializer.Serialize(inlineHelpItems);
            var libraryRoot = SPUrlUtility.CombineUrl(SPContext.Current.Site.ServerRelativeUrl, GeneralUtilities.GetLayoutsFolder(SPContext.Current.Site));

            var momentJsSrc = SPUrlUtility.CombineUrl(libraryRoot, "ZentaRel.RenmeTo/Scripts/moment.min.js?rev=4");

            // Web parts write to a separate global array, so they do not mix their items with the
            // ribbon's items.
            var arrayName = "_renmeToHelpItemIdsForTracking";
            if (isFromWebPart)
            {
                arrayName = "_renmeToHelpItemIdsForTrackingFromWebPart";
            }

            // Uses concat instead of assignment, so each registration adds to the array instead of
            // replacing what earlier scripts put there.
            var script =
                $"if (typeof(window.{arrayName}) == 'undefined') {{ window.{arrayName} = []; }} window.{arrayName} = window.{arrayName}.concat({json});\r\n";

            // When a web part overrides the ribbon, this empties the ribbon's tracking array, but
            // only if that array is already defined when this script runs.
            if (isFromWebPart && overrideRibbon)
            {
                script += "if (typeof(window._renmeToHelpItemIdsForTracking) != 'undefined') { window._renmeToHelpItemIdsForTracking = []; }\r\n";
            }

            // The flag is set only if it is still undefined, so the first script on the page to
            // run decides it. The lowercased bool becomes a JavaScript true or false literal.
            script += "if (typeof(window._renmeToIsInlineHelpEnabled) == 'undefined') { window._renmeToIsInlineHelpEnabled = " + SettingsUtilities.IsInlineHelpEnabled().ToString().ToLower() + "; }\r\n";

            // Appends a script tag only when window.moment is missing. The load is asynchronous,
            // so moment is not yet available when this block finishes.
            script += "if (typeof(window.moment) == 'undefined') {\r\n" +
                      "                var script = document.createElement('script');\r\n" +
                      "                script.type = 'text/javascript';\r\n" +
                      "                script.src = '" + momentJsSrc + "';\r\n" +
                      "                document.getElementsByTagName('head')[0].appendChild(script);\r\n" +
                      "            }";

            return script;
        }

        private List<RibbonItem> AddRibbon(License license, SPRibbon ribbon)
        {
            var ribbonItems = new List<RibbonItem>();

            // Express and ExpressTrial licenses only get a ribbon on a help provider site. Anywhere
            // else an empty list is returned and the error is logged.
            if (license.LicenseType == LicenseType.Express || license.LicenseType == LicenseType.ExpressTrial)
            {
                SPList helpProviderList;
                if (!SettingsUtilities.IsRenmeToHelpProviderSite(SPContext.Current.Site, out helpProviderList))
                {
                    LoggingService.LogError(LoggingCategories.Licensing, GeneralUtilities.GetResourceString("HelpConsumerFeature_RenmeToExpressRequiresProviderError"));
                    return ribbonItems;
                }
            }

            try
            {
                List<IRibbonCommand> commands;
                XmlDocument newXml, templatesXml;
                // GetRibbonTab fills the tab XML, the templates XML and the command list through
                // out parameters. The items it returns are passed back to the caller even when the
                // checks below stop the ribbon from being registered.
                ribbonItems = RibbonBuilder.GetRibbonTab(license, out newXml, out templatesXml, out commands, "");
                if (newXml == null || newXml.DocumentElement == null || templatesXml == null || commands == null || commands.Count == 0)
                {
                    return ribbonItems;
                }

                // On this master page the ribbon row is styled separately. The ShowStyle rule on
                // #mysite-ribbonrow forces it to display so the new tab can be seen.
                if (SPContext.Current.Web.MasterUrl.ToLowerInvariant().Contains("mysite15.master"))
                {
                    Page.Header.StyleSheet.CreateStyleRule(new ShowStyle(), this, "body #mysite-ribbonrow");
                }

                // The tab and its templates are attached under the ribbon's Tabs and Templates
                // children. The first child of each document is what gets registered.
                ribbon.RegisterDataExtension(newXml.FirstChild, "Ribbon.Tabs._children");
                ribbon.RegisterDataExtension(templatesXml.FirstChild, "Ribbon.Templates._children");
                ribbon.Minimized = false;
                ribbon.CommandUIVisible = true;
                // The tab to make available is named by the Id attribute of the tab XML's root
                // element.
                ribbon.MakeTabAvailable(newXml.DocumentElement.GetAttribute("Id"));

                var scriptMgr = new SPRibbonScriptManager();
                // These three function names link the ribbon to the supplied commands on the
                // client side. They use the same command list that was checked to be non-empty
                // above.
                scriptMgr.RegisterGetCommandsFunction(Page, "getRenmeToGlobalCommands", commands);
                scriptMgr.RegisterCommandEnabledFunction(Page, "renmeToCommandEnabled", commands);
                scriptMgr.RegisterHandleCommandFunction(Page, "handleRenmeToCommand", commands);

                RegisterInitializeFunction();
            }
            catch (Exception ex)
            {
                // The error is logged under the ribbon builder category. The list returned is
                // whatever GetRibbonTab produced, or the empty list if that call threw.
                LoggingService.LogError(LoggingCategories.RibbonBuilder, "An error occurred building the RenmeTo ribbon.", ex);
            }

            return ribbonItems;
        }

        private void RegisterInitializeFunction()
        {
            if (_isRegisterInitializeFunctionCalled)
            {
                return;
            }

            _isRegisterInitializeFunctionCalled = true;
            var scriptUrl = SPUrlUtility.CombineUrl(SPContext.Current.Site.ServerRelativeUrl, GeneralUtilities.GetLayoutsFolder() + "ZentaRel.RenmeTo/");

            // Loads the page component script from the layouts folder under the site URL, then
            // calls its initialize function.
            CustomRibbonScriptManager.RegisterInitializeFunction(this, "InitializeRenmeToPageComponent", scriptUrl, "RenmeTo.Ribbon.PageComponent.js", false, "RenmeTo.Ribbon.PageComponent.initialize()");

            // The media, document, image and activity-logging helpers are registered together with
            // the page component, so they are present whenever it is.
            ScriptManager.RegisterClientScriptBlock(this, GetType(), "CallMediaScript", GetCallMediaScript(), true);
        }

        #region Inline Help

        internal void AddInlineHelpScript()
        {
            if (SettingsUtilities.IsInlineHelpEnabled() == false)
            {
                return;
            }

            // Registers the page component even if AddRibbon failed or returned early, because
            // inline help needs it too.
            RegisterInitializeFunction();

            string iconUrl;
            string hoverIconUrl;
            SettingsUtilities.GetHelpProviderListInlineHelpIconSettings(out iconUrl, out hoverIconUrl);
            var libraryRoot = SPUrlUtility.CombineUrl(SPContext.Current.Site.ServerRelativeUrl, GeneralUtilities.GetLayoutsFolder(SPContext.Current.Site));
            var inlineHighlightJsSrc = SPUrlUtility.CombineUrl(libraryRoot, "ZentaRel.RenmeTo/InlineHelp/inlineHelpSlidePanel.js?rev=11");

            // Picks a strings file for the UI culture by checking the hive on disk. Example: for
            // fr-FR it looks for InlineHelpSlidePanel.strings.fr-FR.js, and if that file is
            // missing it falls back to the en-US file.
            var culture = Thread.CurrentThread.CurrentUICulture.Name;
            var stringsFile = $"InlineHelpSlidePanel.strings.{culture}.js";
            if (File.Exists(SPUtility.GetCurrentGenericSetupPath(@"TEMPLATE\LAYOUTS\ZentaRel.RenmeTo\InlineHelp\strings\") + stringsFile) == false)
            {
                stringsFile = "InlineHelpSlidePanel.strings.en-US.js";
            }

            var stringsJsSrc = SPUrlUtility.CombineUrl(libraryRoot, $"ZentaRel.RenmeTo/InlineHelp/strings/{stringsFile}?rev=1");

            var inlineHelpInitializationScriptBuilder = new StringBuilder();
            // The icon URLs are inserted into single-quoted JavaScript unescaped. The two scripts
            // load only if the RenmeTo.InlineHelp namespace is not already defined.
            inlineHelpInitializationScriptBuilder.Append(@"
                var _renmeToInlineHelpDefaultIcon = '" + iconUrl + @"';
                var _renmeToInlineHelpHoverIcon = '" + hoverIconUrl + @"';
                var _renmeToDefaultInlineHelpState = " + SettingsUtilities.GetDefaultInlineHelpState().ToString().ToLower() + @";
                if (typeof(RenmeTo) == 'undefined' || typeof(RenmeTo.InlineHelp) == 'undefined') {
                    var script = document.createElement('script');
                    script.type = 'text/javascript';
                    script.src = '" + stringsJsSrc + @"';
                    document.getElementsByTagName('head')[0].appendChild(script);

                    script = document.createElement('script');
                    script.type = 'text/javascript';
                    script.src = '" + inlineHighlightJsSrc + @"';
                    document.getElementsByTagName('head')[0].appendChild(script);
                }
            ");

            // The stylesheet is registered even when the scripts below are skipped on the client
            // because the inline help namespace already exists.
            CssRegistration.Register(SPUrlUtility.CombineUrl(libraryRoot, "ZentaRel.RenmeTo/CSS/inlineHelpApp.css?rev=2"));
            SPPageContentManager.RegisterClientScriptBlock(Page, GetType(), "InlineHelpInitialization", inlineHelpInitializationScriptBuilder.ToString());
        }

        #endregion Inline Help

        /// <summary>
        /// A style whose only added attribute is display: inherit !important. It is used to
        /// override the hidden state of the ribbon row on the MySite master page.
        /// </summary>
        public class ShowStyle : Style
        {
            protected override void FillStyleAttributes(CssStyleCollection attributes, IUrlResolutionService urlResolver)
            {
                base.FillStyleAttributes(attributes, urlResolver);
                attributes["display"] = "inherit !important";
            }
        }

        /// <summary>
        /// Returns four global functions. Three open a link in a modal dialog or a new window.
        /// Media pages use fixed sizes from Constants in both cases. Pages and documents use 60
        /// percent of the inner height in a dialog, or 75 percent of the outer size in a new
        /// window. Images use a dialog at 60 percent of the inner height, or the fixed media size
        /// in a new window.
        /// </summary>
        internal static string GetCallMediaScript()
        {
            var script = new StringBuilder();
            script.Append("function RenmeToCallMediaPage(link, windowTitle, newWindow) {");
            script.Append(" if (!newWindow) {");
            script.Append("     var options = { url: link, title: 'RenmeTo Training: ' + windowTitle, allowMaximize: true, showClose: true, width: " + Constants.DefaultMediaPageWidth + ", height: " + Constants.DefaultMediaPageHeight + " };");
            script.Append("     SP.SOD.execute('sp.ui.dialog.js', 'SP.UI.ModalDialog.showModalDialog', options);");
            script.Append(" } else {");
            script.AppendFormat("     window.open(link, '_blank', 'width={0},height={1},resizable=yes,menubar=no,status=no,titlebar=yes,toolbar=no,directories=no,location=no');", Constants.DefaultMediaPageWidth, Constants.DefaultMediaPageHeight);
            script.Append(" }");
            script.Append("}\r\n");

            script.Append("function RenmeToOpenPageOrDocument(link, windowTitle, newWindow) {");
            script.Append(" if (!newWindow) {");
            script.Append("     var options = { url: link, title: 'RenmeTo Training: ' + windowTitle, allowMaximize: true, showClose: true, height: (window.innerHeight * .6) };");
            script.Append("     SP.SOD.execute('sp.ui.dialog.js', 'SP.UI.ModalDialog.showModalDialog', options);");
            script.Append(" } else {");
            script.Append("     var w = window.outerWidth * .75;");
            script.Append("     var h = window.outerHeight * .75;");
            script.Append("     window.open(link, '_blank', 'width='+w+',height='+h+',resizable=yes,scrollbars=yes,menubar=no,status=yes,titlebar=yes,toolbar=no,directories=no,location=no');");
            script.Append(" }");
            script.Append("}\r\n");

            script.Append("function RenmeToOpenImage(link, windowTitle, newWindow) {");
            script.Append(" if (!newWindow) {");
            script.Append("     var options = { url: link, title: 'RenmeTo Training: ' + windowTitle, allowMaximize: true, showClose: true, height: (window.innerHeight * .6) };");
            script.Append("     SP.SOD.execute('sp.ui.dialog.js', 'SP.UI.ModalDialog.showModalDialog', options);");
            script.Append(" } else {");
            script.AppendFormat("     window.open(link, '_blank', 'width={0},height={1},resizable=yes,scrollbars=yes,menubar=no,status=no,titlebar=yes,toolbar=no,directories=no,location=no');", Constants.DefaultMediaPageWidth, Constants.DefaultMediaPageHeight);
            script.Append(" }");
            script.Append("}\r\n");

            // The service URL is built from the current web, so activity is posted to that web's
            // Analytics endpoint.
            var serviceUrl = SPUrlUtility.CombineUrl(SPContext.Current.Web.Url, GeneralUtilities.GetISAPIFolder() + "ZentaRel.RenmeTo/Analytics.svc/AddActivity");
            // This posts to the Analytics service under the current web's ISAPI folder. It relies
            // on a global renmeTojQuery being loaded by other scripts.
            script.Append("function RenmeToLogActivity(url, ribbonProviderWebApplicationId, ribbonProviderSiteId, ribbonProviderWebId, ribbonProviderListId, ribbonProviderItemId, uniqueId, locale, scope, selector, source) {");
            script.Append("renmeTojQuery.ajax({type: 'POST', contentType: 'application/json; charset=utf-8', dataType: 'json', " +
                          "url: '" + serviceUrl + "', " +
                          "data: JSON.stringify({ UserAgent: navigator.userAgent, Url: url, RibbonProviderWebApplicationId: ribbonProviderWebApplicationId, RibbonProviderSiteId: ribbonProviderSiteId, RibbonProviderWebId: ribbonProviderWebId, RibbonProviderListId: ribbonProviderListId, RibbonProviderItemId: ribbonProviderItemId, UniqueId: uniqueId, Locale: locale, Scope: scope, Selector: selector, Source: source })" +
            "});");
            script.Append("}\r\n");
            return script.ToString();
        }
    }
}
