using System.IO;
using System.Text.RegularExpressions;
using Xunit;
using ZentaRel.RenmeTo.Data;

namespace ZentaRel.RenmeTo.Tests
{
    /// <summary>The web front end, through requests to the start's web application (jobs J7-J12, J33).</summary>
    public class WebTests
    {
        /// <summary>
        /// Page lies under Team, so items scoped to the team site apply to it.
        /// </summary>
        private const string Team = "http://localhost:8080/sites/team", Page = Team + "/default.aspx";
        /// <summary>
        /// Tests append a page URL as the source value, mostly raw and once escaped with
        /// Uri.EscapeDataString.
        /// </summary>
        private const string Service = Team + "/_vti_bin/ZentaRel.RenmeTo/InlineHelp.svc/GetHelpItems?source=";

        // A site that provides help items (example/content/WebHelpItems.xml) and consumes them; licensed unless said.
        private static Farm Team_(string items = null, bool licensed = true)
        {
            var farm = new Farm(true);
            // The commands run in order: the site must exist before it is named the provider,
            // items are imported into that provider, and the consumer feature is enabled last. The
            // error stream is the assertion message, so a failed setup shows why.
            Assert.True(farm.Run($"New-SPSite -Url {Team}", $"Set-RenmeToHelpProviderSite -Identity {Team}",
                $"Import-RenmeToHelpItems -HelpProviderSite {Team} -InputFile {items ?? Path.Combine(Farm.Hive, "../example/content/WebHelpItems.xml")}",
                $"Enable-SPFeature -Identity ZentaRel.RenmeTo.HelpConsumer -Url {Team}"), farm.Err.ToString());
            // The licence is applied after setup, so the unlicensed test still gets a fully
            // populated site and differs only in the licence.
            if (licensed)
                farm.License(LicenseType.EnterpriseTrial);
            return farm;
        }

        /// <summary>
        /// The lazy .*? stops at the first &lt;/div&gt;. Without RegexOptions.Singleline, "."
        /// doesn't match a newline, so the ribbon div must sit on one line. If nothing matches,
        /// Value is an empty string and the callers' Contains checks fail.
        /// </summary>
        private static string Ribbon(string page) => Regex.Match(page, "<div id=\"RenmeToStandInRibbon\".*?</div>").Value;

        [Fact]
        public void FreshFarmShowsTheNotLicensedPath()
        {
            var farm = Team_(licensed: false);
            var page = farm.Get(Page).Text;
            Assert.Contains("<ul class=\"availabletabs\"></ul>", page);
            Assert.Contains("RenmeTo does not have a valid license.", page);
            // Without a licence, the inline-help service answers an empty JSON array rather than
            // an error.
            Assert.Equal("[]", farm.Get(Service + Page).Text);
        }

        [Fact]
        public void HelpTabHoldsTheItemsOfThePagesScope()
        {
            var farm = Team_();
            string ribbon = Ribbon(farm.Get(Page).Text);
            Assert.Contains("<li>Ribbon.RenmeTo.HelpTab</li>", ribbon);
            Assert.Contains("LabelText=&quot;Welcome video&quot; TemplateAlias=&quot;Large&quot;", ribbon);
            Assert.Contains("LabelText=&quot;Page layout&quot; TemplateAlias=&quot;Medium&quot;", ribbon);
            // Site settings belongs to the settings page's scope, so it is absent from the default
            // page's ribbon but present on settings.aspx.
            Assert.DoesNotContain("Site settings", ribbon);
            Assert.Contains("LabelText=&quot;Site settings&quot;", Ribbon(farm.Get(Team + "/_layouts/15/settings.aspx").Text));
        }

        [Fact]
        public void HelpTabSkipsAnItemWhosePatternDoesNotParse()
        {
            // Format slots: {0} is the title, {1} is the last digit of the unique id so the two
            // items differ, and {2} is the regular expression, entity-escaped inside the metadata
            // attribute.
            string file = Path.GetTempFileName(), item = "<RibbonItem Title='{0}' RenmeToUniqueId='8d7c0a52-5b1e-4f0e-9a51-2c3f4e5a6b1{1}' RenmeToSize='Medium' RenmeToScope=';#RegularExpression;#' "
                + "RenmeToMetadataXml='&lt;Metadata&gt;&lt;RegularExpression&gt;{2}&lt;/RegularExpression&gt;&lt;/Metadata&gt;'><RenmeToXml><Items><Item Locale='' Title='{0}' Link='https://help.example/x' Group='Start' /></Items></RenmeToXml></RibbonItem>";
            // "/sites/(team" has an unclosed group and can't be parsed as a regex. "/sites/team/"
            // matches the team page.
            File.WriteAllText(file, "<RenmeTo>" + string.Format(item, "Broken pattern", 1, "/sites/(team") + string.Format(item, "Team pages", 2, "/sites/team/") + "</RenmeTo>");
            var farm = Team_(file);
            string ribbon = Ribbon(farm.Get(Page).Text);
            Assert.Contains("LabelText=&quot;Team pages&quot;", ribbon);
            Assert.DoesNotContain("Broken pattern", ribbon);
            // The web part's own scope, contextual filter ignored, takes every item of it.
            string part = farm.Get(Page + "?ScopeKey=RegularExpression&GroupFilter=Start&IgnoreContextualFilter=true").Text.Split(new[] { "ms-webpartzone-cell" }, 0)[1];
            Assert.Contains("<span class=\"ms-cui-ctl-mediumlabel\">Team pages</span>", part);
            // Adding OverrideTab=true puts the web part's own tab into the ribbon for this scope.
            Assert.Contains("<li>Ribbon.RenmeTo.HelpTabWebPart</li>", Ribbon(farm.Get(Page + "?ScopeKey=RegularExpression&GroupFilter=Start&IgnoreContextualFilter=true&OverrideTab=true").Text));
        }

        [Fact]
        public void PageHeadAddsTrackingInlineHelpAndTheEditModeBanner()
        {
            var farm = Team_();
            string page = farm.Get(Page).Text;
            // The normal view sends the page's item ids for tracking. The edit-mode fetch below
            // sends an empty array instead and adds the banner.
            Assert.Contains("window._renmeToHelpItemIdsForTracking.concat([{", page);
            Assert.Contains("\"Id\":10001,\"UniqueId\":\"8d7c0a52-5b1e-4f0e-9a51-2c3f4e5a6b01\"", page);
            Assert.Contains("window._renmeToIsInlineHelpEnabled = true;", page);
            Assert.Contains("/sites/team/_layouts/15/ZentaRel.RenmeTo/InlineHelp/inlineHelpSlidePanel.js?rev=11", page);
            Assert.DoesNotContain("renmeto_editmode", page);
            // Fetching again with renmeToEditModeEnabled=true puts the page into edit mode.
            page = farm.Get(Page, "renmeToEditModeEnabled=true").Text;
            Assert.Contains("window._renmeToHelpItemIdsForTracking.concat([])", page);
            Assert.Contains("<div id=\"renmeto_editmode\"", page);
        }

        [Fact]
        public void WebPartShowsItsItemsInThePage()
        {
            string part = Team_().Get(Page).Text.Split(new[] { "ms-webpartzone-cell" }, 0)[1];
            Assert.Contains("<ul class=\"ms-cui-tabBody", part);
            // The large label breaks the title over two lines with <br />, while the medium label
            // below keeps its title whole.
            Assert.Contains("<span class=\"ms-cui-ctl-largelabel\">Welcome<br />video</span>", part);
            Assert.Contains("<span class=\"ms-cui-ctl-mediumlabel\">Page layout</span>", part);
            Assert.Contains("Web Part (ribbon view)", part);
        }

        [Fact]
        public void WebPartOverridingTheTabReplacesIt()
        {
            string page = Team_().Get(Page + "?OverrideTab=true").Text;
            // trimmedids lists the built-in Help tab as removed, and the web part's tab takes its
            // place. The tab body is then not rendered in the page.
            Assert.Contains("<ul class=\"trimmedids\"><li>Ribbon.RenmeTo.HelpTab</li></ul>", Ribbon(page));
            Assert.Contains("<li>Ribbon.RenmeTo.HelpTabWebPart</li>", Ribbon(page));
            Assert.DoesNotContain("ms-cui-tabBody", page);
        }

        [Fact]
        public void ToolPaneShowsTheWebPartsHelp()
        {
            // ToolPaneView=2 opens the tool pane. Only the welcome video is listed there, not Page
            // layout.
            string pane = Team_().Get(Page + "?ToolPaneView=2").Text.Split(new[] { "ms-ToolPaneOuter" }, 0)[1];
            Assert.Contains("RenmeTo Web Part Help", pane);
            Assert.Contains("Learn more about working with the RenmeTo Web Part:<ul><li>", pane);
            Assert.Contains(">Welcome video</a></li></ul>", pane);
            Assert.DoesNotContain("Page layout", pane);
        }

        [Fact]
        public void HelpItemOpensInTheMediaPageAndTheClickIsSent()
        {
            var farm = Team_();
            string page = farm.Get(Page).Text;
            // Group 1 captures the media page URL, which is the first argument; the item title is
            // the second. The URL is relative, hence the host prefix below.
            string video = Regex.Match(page, "RenmeToCallMediaPage\\(\"([^\"]+)\", \"Welcome video\"").Groups[1].Value;
            string image = Regex.Match(page, "RenmeToOpenImage\\(\"([^\"]+)\", \"Page layout\"").Groups[1].Value;
            string media = farm.Get("http://localhost:8080" + video).Text;
            Assert.Contains("<video src=\"https://media.example/welcome.mp4\"", media);
            // Only the video's media page offers a pop-out link; the image page below has none.
            Assert.Contains("&amp;PopOut=true\" target=\"_blank\">Open in a new window</a>", media);
            media = farm.Get("http://localhost:8080" + image).Text;
            Assert.Contains("<img src=\"https://media.example/layout.png\" alt=\"Page layout\"", media);
            Assert.DoesNotContain("Open in a new window", media);
            Assert.Contains("RenmeToLogActivity(\"http://localhost:8080/sites/team/default.aspx\"", page);
            // The posted activity carries the clicked item's unique id, locale, scope and source.
            // The test checks only that the service accepts it with status 200.
            var sent = farm.Post(Team + "/_vti_bin/ZentaRel.RenmeTo/Analytics.svc/AddActivity",
                "{\"UserAgent\":\"curl\",\"Url\":\"http://localhost:8080/sites/team/default.aspx?a=1\",\"UniqueId\":\"8d7c0a52-5b1e-4f0e-9a51-2c3f4e5a6b01\",\"Locale\":1033,\"Scope\":\"WebPage;\",\"Selector\":\"\",\"Source\":\"Ribbon\"}");
            Assert.Equal(200, sent.Status);
        }

        [Fact]
        public void InlineHelpServiceAnswersTheItemsWhoseSelectorsMatchThePage()
        {
            var farm = Team_();
            string items = farm.Get(Service + System.Uri.EscapeDataString(Page)).Text;
            // The ^ and $ anchors require the whole body to be one JSON array, and the search item
            // must carry its CSS selector.
            Assert.Matches("^\\[\\{.*\"Id\":1,.*\"Selectors\":\\[\"input\\[type=search\\]\"\\],.*\"Title\":\"Search tips\".*\\}\\]$", items);
            Assert.DoesNotContain("\"Title\":\"Lists\"", items);
            // The Lists item is absent for the team page but returned for a page under another
            // site.
            Assert.Contains("\"Title\":\"Lists\"", farm.Get(Service + "http://localhost:8080/sites/other/").Text);
        }

        // An items file with one help item on the team site's pages (Help tab and inline help) whose link is the given one.
        private static string Linked(string link)
        {
            string file = Path.GetTempFileName();
            // SecurityElement.Escape encodes quotes, ampersands and angle brackets, so each test
            // link stays a valid single-quoted attribute value.
            File.WriteAllText(file, "<RenmeTo><RibbonItem Title='Tour' RenmeToScope=';#WebPage;#' RenmeToSelector=';#div;#' RenmeToMetadataXml='&lt;Metadata&gt;&lt;RegularExpressionInlineHelp&gt;/sites/team/&lt;/RegularExpressionInlineHelp&gt;&lt;/Metadata&gt;'>"
                + "<RenmeToXml><Items><Item Locale='' Title='Tour' Link='" + System.Security.SecurityElement.Escape(link) + "' Viewer='WebPage' /></Items></RenmeToXml></RibbonItem></RenmeTo>");
            return file;
        }

        [Fact]
        public void InlineHelpServiceLeavesOutALinkThatRunsScript()
        {
            // The JSON serialiser writes forward slashes as \/, hence the doubled backslashes in
            // the expected text.
            Assert.Contains("\"Media\":\"https:\\/\\/help.example\\/tour\"", Team_(Linked("https://help.example/tour")).Get(Service + Page).Text);
            Assert.DoesNotContain("javascript:", Team_(Linked("javascript:history.back()")).Get(Service + Page).Text);
        }

        [Fact]
        public void HelpTabKeepsInlineDataOutOfAnEmbeddedFrame()
        {
            // The link is an iframe fragment. The iframe element remains in the page, but its
            // data: source does not.
            string page = Team_(Linked("<iframe src=\"data:text/html,Welcome\"></iframe>")).Get(Page).Text;
            Assert.Contains("iframe", page);
            Assert.DoesNotContain("data:text/html", page);
        }

        [Fact]
        public void InlineHelpServiceFailureIsAJsonFault()
        {
            string file = Path.GetTempFileName();
            // The metadata attribute decodes to an unclosed <Metadata> element, so reading it
            // raises the XML end-of-file error asserted below.
            File.WriteAllText(file, "<RenmeTo><RibbonItem Title='Broken' RenmeToSelector=';#div;#' RenmeToMetadataXml='&lt;Metadata&gt;'>"
                + "<RenmeToXml><Items><Item Locale='' Title='Broken' Link='x' /></Items></RenmeToXml></RibbonItem></RenmeTo>");
            var fault = Team_(file).Get(Service + Page);
            Assert.Equal(500, fault.Status);
            Assert.StartsWith("application/json", fault.Headers["Content-Type"]);
            // The fault body holds ErrorDetails, then ErrorMessage, and both start with the XML
            // parser's message.
            Assert.Matches("^\\{\"ErrorDetails\":\"Unexpected end of file.*\",\"ErrorMessage\":\"Unexpected end of file has occurred. The following elements are not closed: Metadata.*\"\\}$", fault.Text);
            Assert.DoesNotContain("ZentaRel.RenmeTo", fault.Text); // the message only, no stack trace
        }
    }
}
