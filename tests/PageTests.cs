/*
 * Drives the help pages through requests to the web-hosted farm, as a browser would. Help_ builds
 * each test's farm: a provider site, the example items with ids 1 to 5 and, unless asked not to, a
 * cached EnterpriseTrial licence. Get fetches pages. Submit rebuilds a page's form from its HTML
 * and posts it, and Command sends ribbon commands as client callbacks. Rows flattens the items
 * grid into "id_locale title" text so whole grids compare as one string. Tests check redirects,
 * alerts and validation messages, then load the page again to see what was saved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using RenmeTo.Example;
using Xunit;
using ZentaRel.RenmeTo.Data;

namespace ZentaRel.RenmeTo.Tests
{
    /// <summary>The site application pages through requests to the start's web application (jobs J14-J28).</summary>
    public class PageTests
    {
        /// <summary>
        /// Pages is the folder of the solution's application pages under the help site; tests add
        /// page names and query strings to it.
        /// </summary>
        private const string Help = "http://localhost:8080/sites/help", Pages = Help + "/_layouts/15/ZentaRel.RenmeTo/";

        // A provider site with the items of example/content/WebHelpItems.xml; licensed unless said.
        private static Farm Help_(bool licensed = true)
        {
            // The web farm's constructor clears the front end's cache, so the licence can only be
            // cached after the farm exists.
            var farm = new Farm(true);
            Assert.True(farm.Run($"New-SPSite -Url {Help}", $"Set-RenmeToHelpProviderSite -Identity {Help}",
                $"Import-RenmeToHelpItems -HelpProviderSite {Help} -InputFile {Path.Combine(Farm.Hive, "../example/content/WebHelpItems.xml")}"), farm.Err.ToString());
            if (licensed)
                farm.License(LicenseType.EnterpriseTrial);
            return farm;
        }

        // The page's form as a browser posts it (page null: GET it first): its enabled fields, then these, named by control ID
        // ("id=value"; "id" checks a box or picks a radio button, "-id" unchecks or leaves out; a file field takes
        // "id=name:content"), and the button (or AutoPostBack control) named by its ID. A client callback has no button
        // and gives "__CALLBACKID=..." and "__CALLBACKPARAM=...".
        private static WebHost.Answer Submit(Farm farm, string url, string page, string button, params string[] fields)
        {
            // Each match is a select or textarea with its body (the backreference closes the same
            // tag) or an input whose quoted attributes may contain '>'. Attributes become a
            // dictionary with HTML-decoded values, and a repeated attribute name in one tag makes
            // ToDictionary throw. Controls without a name or marked disabled are dropped, so they
            // are never posted, just as a browser leaves them out.
            var inputs = Regex.Matches(page ?? farm.Get(url).Text, "<(?<t>select|textarea)\\b(?<a>[^>]*)>(?<b>.*?)</\\k<t>>|<(?<t>input)\\b(?<a>(?:[^>\"]|\"[^\"]*\")*)>", RegexOptions.Singleline)
                .Cast<Match>().Select(m => new { Tag = m.Groups["t"].Value, Body = m.Groups["b"].Value, A = Regex.Matches(m.Groups["a"].Value, "([\\w-]+)=\"([^\"]*)\"")
                    .Cast<Match>().ToDictionary(a => a.Groups[1].Value, a => WebUtility.HtmlDecode(a.Groups[2].Value)) })
                .Where(i => i.A.ContainsKey("name") && !i.A.ContainsKey("disabled")).ToList();
            string Attr(IDictionary<string, string> a, string name, string otherwise = "") => a.TryGetValue(name, out string v) ? v : otherwise;
            // A list rather than a dictionary, so fields keep page order and a name may occur more
            // than once.
            var form = new List<KeyValuePair<string, string>>();
            void Add(string name, string value) => form.Add(new KeyValuePair<string, string>(name, value));
            foreach (var i in inputs)
            {
                string type = Attr(i.A, "type", "text"), name = i.A["name"];
                // Only finds a selected option whose value comes after the selected attribute.
                // Otherwise the first option with a value is used, and a select with no options
                // posts an empty string.
                var option = Regex.Match(i.Body, "<option[^>]*selected[^>]*value=\"([^\"]*)\"");
                if (i.Tag == "select")
                    Add(name, (option.Success ? option : Regex.Match(i.Body, "<option[^>]*value=\"([^\"]*)\"")).Groups[1].Value);
                else if (i.Tag == "textarea")
                    Add(name, WebUtility.HtmlDecode(i.Body.TrimStart('\r', '\n')));
                else if (type == "text" || type == "hidden" || type == "file" || (type == "checkbox" || type == "radio") && i.A.ContainsKey("checked"))
                    Add(name, type == "file" ? ":" : Attr(i.A, "value", type == "checkbox" ? "on" : ""));
            }
            // Callback fields keep everything after the first '=' as their value, so a value may
            // itself contain '='.
            foreach (string field in fields.Where(f => f.StartsWith("__CALLBACK")))
                Add(field.Split('=')[0], field.Substring(field.IndexOf('=') + 1));
            foreach (string field in fields.Where(f => !f.StartsWith("__CALLBACK")))
            {
                // For example, "-cachingEnabledCheckBox" gives the id cachingEnabledCheckBox, and
                // so does "cachingEnabledCheckBox=x".
                string id = field.TrimStart('-').Split('=')[0];
                // Matches the control by the end of its naming-container name ("...$id") or of its
                // client id ("..._id"); the second form lets a radio button be told apart from
                // others that share its name.
                var input = inputs.First(i => i.A["name"].EndsWith("$" + id) || Attr(i.A, "id").EndsWith("_" + id));
                // Drops what the page had posted under that name, so the field replaces the value.
                // A "-" field therefore leaves the control out, which is how an unchecked box is
                // sent.
                form.RemoveAll(f => f.Key == input.A["name"]);
                if (!field.StartsWith("-"))
                    Add(input.A["name"], field.Contains("=") ? field.Substring(field.IndexOf('=') + 1) : Attr(input.A, "value", "on"));
            }
            // A submit button posts its own name and value. Any other control, such as an
            // AutoPostBack drop-down or box, is named in __EVENTTARGET, replacing the hidden field
            // the page gave. A null button, as in callbacks, posts neither.
            if (button != null)
            {
                var target = inputs.First(i => i.A["name"].EndsWith("$" + button));
                form.RemoveAll(f => f.Key == "__EVENTTARGET");
                Add(Attr(target.A, "type") == "submit" ? target.A["name"] : "__EVENTTARGET", Attr(target.A, "type") == "submit" ? target.A["value"] : target.A["name"]);
            }
            var files = inputs.Where(i => Attr(i.A, "type") == "file").Select(i => i.A["name"]).ToList();
            var body = new StringBuilder();
            // Every field becomes a multipart part with boundary "b". A file field's value is
            // split at its first ':' into file name and content: "items.xml:<RenmeTo>..." uploads
            // items.xml with that XML, always as text/xml.
            foreach (var f in form)
                body.Append($"--b\r\nContent-Disposition: form-data; name=\"{f.Key}\"" + (files.Contains(f.Key)
                    ? $"; filename=\"{f.Value.Split(':')[0]}\"\r\nContent-Type: text/xml\r\n\r\n{f.Value.Substring(f.Value.IndexOf(':') + 1)}\r\n" : $"\r\n\r\n{f.Value}\r\n"));
            return farm.Post(url, Encoding.UTF8.GetBytes(body.Append("--b--\r\n").ToString()), "multipart/form-data; boundary=b");
        }

        /// <summary>
        /// Finds the first input tag whose id attribute ends with the given id and decodes it, so
        /// tests can look for checked, disabled or value text; a missing control gives an empty
        /// string.
        /// </summary>
        private static string Field(string page, string id) => WebUtility.HtmlDecode(Regex.Match(page, $"<input [^>]*id=\"[^\"]*{id}\"[^>]*>").Value);

        [Fact]
        public void FreshFarmShowsTheNotLicensedPath()
        {
            // Without a cached licence every page shows the licence message; the settings and item
            // pages also lose their OK button.
            var farm = Help_(licensed: false);
            foreach (string page in new[] { "ManageRenmeToHelpProviderSettings.aspx", "ManageRenmeToHelpConsumerSettings.aspx", "ManageRenmeToHelpItem.aspx?mode=edit&id=1" })
            {
                string text = farm.Get(Pages + page).Text;
                Assert.Contains("RenmeTo does not have a valid license.", text);
                Assert.DoesNotContain("value=\"OK\"", text);
            }
            string items = farm.Get(Pages + "ManageRenmeToHelpItems.aspx").Text;
            Assert.Contains("RenmeTo does not have a valid license.", items);
            // On the items page, the ribbon's delete-all command is refused in script and its menu
            // entry is left out.
            Assert.Contains("case 'DeleteAllButton_OnClick': return (false);", items);
            Assert.DoesNotContain("ribbonItemsMenuDeleteAll", items);
        }

        [Fact]
        public void HelpItemPageSaysWhatIsWrongWithTheId()
        {
            var farm = Help_();
            var answer = farm.Get(Pages + "ManageRenmeToHelpItem.aspx?mode=edit&id=abc");
            // An id that is not a number fails the request with status 500; a numeric id that does
            // not exist only gets the not-found message.
            Assert.Equal(500, answer.Status);
            Assert.Contains("<p>The provided list item ID is invalid.</p>", answer.Text);
            Assert.Contains("<p>The list item was not found in the help items list.</p>", farm.Get(Pages + "ManageRenmeToHelpItem.aspx?mode=edit&id=99").Text);
        }

        [Fact]
        public void ConsumerSettingsTurnInlineHelpOff()
        {
            var farm = Help_();
            string url = Pages + "ManageRenmeToHelpConsumerSettings.aspx";
            Assert.Contains("checked", Field(farm.Get(url).Text, "selectorsEnabledCheckBox"));
            // Leaving the box out of the post unchecks it; saving redirects to the site settings
            // page, and loading the page again shows the stored state.
            var answer = Submit(farm, url, null, "okayButton", "-selectorsEnabledCheckBox");
            Assert.Equal("/sites/help/_layouts/15/settings.aspx", answer.Headers["Location"]);
            Assert.DoesNotContain("checked", Field(farm.Get(url).Text, "selectorsEnabledCheckBox"));
        }

        [Fact]
        public void ProviderSettingsSaveCachingAndIcons()
        {
            var farm = Help_();
            string url = Pages + "ManageRenmeToHelpProviderSettings.aspx";
            string page = farm.Get(url).Text;
            Assert.Contains("value=\"5\"", Field(page, "cacheDurationTextBox"));
            Assert.Contains("No farm hub site is set.", page);
            // Changes three settings in one post; the 302 status shows the save went through
            // instead of the form being shown again with an error.
            var answer = Submit(farm, url, page, "okayButton", "cacheDurationTextBox=30", "-cachingEnabledCheckBox", "inlineHelpIconDefaultTextBox=/icons/help.png");
            Assert.Equal(302, answer.Status);
            page = farm.Get(url).Text;
            Assert.Contains("value=\"30\"", Field(page, "cacheDurationTextBox"));
            Assert.DoesNotContain("checked", Field(page, "cachingEnabledCheckBox"));
            Assert.Contains("value=\"/icons/help.png\"", Field(page, "inlineHelpIconDefaultTextBox"));
            // An empty duration keeps the form on the page with a validation message.
            Assert.Contains("Enter the cache duration.", Submit(farm, url, page, "okayButton", "cacheDurationTextBox=").Text);
        }

        [Fact]
        public void ProviderSettingsCopyTheFarmHubsItemsAndDeleteThemOnReinheriting()
        {
            var farm = Help_();
            const string site = "http://localhost:8080/sites/local", url = site + "/_layouts/15/ZentaRel.RenmeTo/ManageRenmeToHelpProviderSettings.aspx";
            Assert.True(farm.Run($"New-SPSite -Url {site}", $"Set-RenmeToHelpProviderSite -Identity {site}"), farm.Err.ToString());
            // Sets the farm hub through the Central Administration page with the other post
            // helper, which matches field names by their ending.
            string hubs = "http://localhost:2016/_admin/ZentaRel.RenmeTo/ManageHubSites.aspx"; // the farm hub, set in Central Administration
            Assert.Equal(302, farm.PostBack(hubs, farm.Get(hubs).Text, $"farmHubUrlTextBox={Help}", "OkButton=OK").Status);
            // Unchecking the AutoPostBack inherit box posts the page back, and the answer now
            // names the farm hub it can copy from.
            string page = Submit(farm, url, null, "inheritCheckBox", "-inheritCheckBox").Text;
            Assert.Contains("Farm hub site: " + Help, page);
            // Leaves the box unchecked and asks for the copy, whose count shows all five hub items
            // were copied to the local site.
            page = Submit(farm, url, page, "okayButton", "-inheritCheckBox", "copyFarmHubCheckBox").Text;
            Assert.Contains("alert('The copy operation completed successfullly (5 items added, 0 items changed).');", page);
            // Out collects output from every command, so only the newest listing is checked by its
            // content or its end.
            farm.Run($"Get-SPWeb {site}");
            Assert.Contains("Items : Welcome video, Page layout, Site settings, Search tips, Lists", farm.Out.ToString());
            // Checking inherit again and asking to delete the copied items removes all five, which
            // leaves the Items line of the listing empty.
            page = Submit(farm, url, null, "inheritCheckBox", "inheritCheckBox").Text;
            page = Submit(farm, url, page, "okayButton", "inheritCheckBox", "deleteFarmItemsCheckBox").Text;
            Assert.Contains("alert('The delete operation completed successfullly (5 items deleted).');", page);
            farm.Run($"Get-SPWeb {site}");
            Assert.EndsWith("RenmeToHelpItems\nItems :", farm.Out.ToString().Replace("\r", "").TrimEnd());
        }

        /// <summary>
        /// For each grid row, pairs the selection box's value ("id_locale") with the text of the
        /// cell two cells on. For example, "5_Default Lists" means item 5, Default locale, title
        /// Lists. Rows are joined with ", ", and a grid with no rows gives "". Without Singleline,
        /// a row must sit on one line to match.
        /// </summary>
        private static string Rows(string page) => string.Join(", ", Regex.Matches(page, "class=\"renmeto-select\" value=\"([^\"]+)\" /></td><td>.*?</td><td>([^<]*)</td>").Cast<Match>().Select(m => m.Groups[1].Value + " " + m.Groups[2].Value));

        // The page's client callback for a ribbon command, as ExecuteCallbackFunction's WebForm_DoCallback sends it; its answer
        // and the rows after it.
        private static (string Answer, string Rows) Command(Farm farm, string command, string selection)
        {
            string url = Pages + "ManageRenmeToHelpItems.aspx";
            // Posts the page's own callback. The parameter is "command|selection", and a selection
            // lists "id_locale" entries, each ending in ";#". The grid is loaded again afterwards
            // so the effect can be seen.
            string answer = Submit(farm, url, null, null, "__CALLBACKID=__Page", $"__CALLBACKPARAM={command}|{selection}").Text;
            return (answer, Rows(farm.Get(url).Text));
        }

        [Fact]
        public void ManageItemsGridShowsTheViews()
        {
            var farm = Help_();
            string url = Pages + "ManageRenmeToHelpItems.aspx", page = farm.Get(url).Text;
            // The default view lists items by title.
            Assert.Equal("5_Default Lists, 2_Default Page layout, 4_Default Search tips, 3_Default Site settings, 1_Default Welcome video", Rows(page));
            Assert.Contains("<li>Ribbon.RenmeTo.ManageItemsTab</li>", page);
            Assert.Contains("Command=&quot;DeleteAllButton_OnClick&quot; LabelText=&quot;Delete Items&quot;", page);
            Assert.Contains("case 'DeleteAllButton_OnClick': return true;", page);
            Assert.StartsWith("3_Default Site settings, ", Rows(farm.Get(url + "?View=ByGroup").Text));
            // The scope view shows Welcome video once for each of its two scopes.
            Assert.Equal(2, Regex.Matches(Rows(farm.Get(url + "?View=ByScope").Text), "Welcome video").Count); // a row for each of its scopes
            // Switching the locale drop-down to 1031 posts back, and no example item has a 1031
            // entry.
            Assert.Equal("", Rows(Submit(farm, url, page, "localeDropDownList", "localeDropDownList=1031").Text));
        }

        [Fact]
        public void ManageItemsGridShowsItemsWithoutLocaleEntriesAndThoseTaggedDefault()
        {
            var farm = Help_();
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "<RenmeTo><RibbonItem Title='No entries' RenmeToScope=';#WebPage;#' />"
                + "<RibbonItem Title='Tagged' RenmeToScope=';#WebPage;#'><RenmeToXml><Items><Item Locale='Default' Title='Tagged default' Link='https://help.example/tagged' />"
                + "</Items></RenmeToXml></RibbonItem></RenmeTo>");
            // The two new items get ids 6 and 7.
            Assert.True(farm.Run($"Import-RenmeToHelpItems -HelpProviderSite {Help} -InputFile {file}"), farm.Err.ToString());
            string rows = Rows(farm.Get(Pages + "ManageRenmeToHelpItems.aspx").Text);
            Assert.Contains("6_ No entries", rows); // core fields only
            Assert.Contains("7_Default Tagged default", rows);
        }

        [Fact]
        public void ManageItemsDeletesItems()
        {
            var farm = Help_();
            // Deletes items 2 and 5; deleting 2 a second time fails because the item is gone.
            var (answer, rows) = Command(farm, "deleteAll", "2_Default;#5_Default;#");
            Assert.Contains("True|Items successfully deleted|The items were successfully deleted.", answer);
            Assert.Equal("4_Default Search tips, 3_Default Site settings, 1_Default Welcome video", rows);
            Assert.Contains("False|Items not deleted|One or more of the selected items could not be deleted: The specified list item was not found.", Command(farm, "deleteAll", "2_Default;#").Answer);
        }

        [Fact]
        public void ManageItemsDeletesLocaleVersions()
        {
            var farm = Help_();
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "<RenmeTo><RibbonItem Title='Two languages' RenmeToSize='Small' RenmeToScope=';#WebPage;#'><RenmeToXml><Items>"
                + "<Item Locale='' Title='Two languages' Link='https://help.example/en' /><Item Locale='1031' Title='Zwei Sprachen' Link='https://help.example/de' />"
                + "</Items></RenmeToXml></RibbonItem></RenmeTo>");
            Assert.True(farm.Run($"Import-RenmeToHelpItems -HelpProviderSite {Help} -InputFile {file}"), farm.Err.ToString());
            string url = Pages + "ManageRenmeToHelpItems.aspx";
            // The item with a default and a 1031 entry shows only its 1031 version in the 1031
            // view.
            Assert.Equal("6_1031 Zwei Sprachen", Rows(Submit(farm, url, null, "localeDropDownList", "localeDropDownList=1031").Text));
            Assert.Contains("True|Items successfully deleted", Command(farm, "deleteLocale", "6_1031;#").Answer);
            Assert.Equal("", Rows(Submit(farm, url, null, "localeDropDownList", "localeDropDownList=1031").Text));
            // A selection without a locale part cannot be deleted as a locale version.
            Assert.Contains("False|Items not deleted|One or more of the selected items could not be deleted", Command(farm, "deleteLocale", "6;#").Answer);
            // Deleting the remaining default version removes the item from the grid.
            Assert.DoesNotContain("Two languages", Command(farm, "deleteLocale", "6_Default;#").Rows);
        }

        [Fact]
        public void ManageItemsCopiesItems()
        {
            // The copy becomes item 6 with " (Copy)" added to its title, so it sorts straight
            // after the original.
            var (answer, rows) = Command(Help_(), "copyItem", "2_Default;#");
            Assert.Contains("True|Items successfully copied|The items were successfully copied.", answer);
            Assert.StartsWith("5_Default Lists, 2_Default Page layout, 6_Default Page layout (Copy), ", rows);
        }

        [Fact]
        public void HelpItemPageAddsEditsAndSavesAsNew()
        {
            var farm = Help_();
            string url = Pages + "ManageRenmeToHelpItem.aspx", items = Pages + "ManageRenmeToHelpItems.aspx";
            // Adds an item in add mode, with the second scope box checked by its list index.
            var answer = Submit(farm, url + "?mode=add", null, "okayButton1", "titleTextBox=Calendar tips", "linkTextBox=https://help.example/calendar",
                "newGroupTextBox=Lists", "iconUrlTextBox=/icons/calendar.png", "scopePagesCheckBoxList$1");
            Assert.Equal("/sites/help/_layouts/15/ZentaRel.RenmeTo/ManageRenmeToHelpItems.aspx", answer.Headers["Location"]);
            Assert.Contains("6_Default Calendar tips", Rows(farm.Get(items).Text));
            string page = farm.Get(url + "?mode=edit&id=6").Text;
            Assert.Contains("value=\"Calendar tips\"", Field(page, "titleTextBox"));
            // The second OK button saves the edit of item 6.
            Assert.Equal(302, Submit(farm, url + "?mode=edit&id=6", page, "okayButton2", "titleTextBox=Calendar help", "descriptionTextBox=Dates").Status);
            // Save as new makes item 7 from item 1 and leaves Welcome video as it was.
            Assert.Equal(302, Submit(farm, url + "?mode=edit&id=1", null, "saveAsNewButton1", "titleTextBox=Welcome again", "iconUrlTextBox=/icons/video.png").Status);
            string rows = Rows(farm.Get(items).Text);
            Assert.Contains("6_Default Calendar help, 5_Default Lists, 2_Default Page layout, 4_Default Search tips, 3_Default Site settings, 7_Default Welcome again, 1_Default Welcome video", rows);
            Assert.Contains("<td>Dates</td>", farm.Get(items).Text);
        }

        [Fact]
        public void HelpItemPageShowsAnItemReadOnlyAndDeletesIt()
        {
            var farm = Help_();
            string url = Pages + "ManageRenmeToHelpItem.aspx", page = farm.Get(url + "?mode=display&id=3").Text;
            Assert.Contains("You are viewing a help item from the help items list of this site collection.", page);
            // Display mode disables the fields and shows Close in place of OK; deleting goes
            // through the edit mode of the same item.
            Assert.Contains("disabled", Field(page, "titleTextBox"));
            Assert.DoesNotContain("okayButton", page);
            Assert.Contains("value=\"Close\"", page);
            var answer = Submit(farm, url + "?mode=edit&id=3", null, "deleteButton1");
            Assert.Equal("/sites/help/_layouts/15/ZentaRel.RenmeTo/ManageRenmeToHelpItems.aspx", answer.Headers["Location"]);
            Assert.DoesNotContain("Site settings", Rows(farm.Get(Pages + "ManageRenmeToHelpItems.aspx").Text));
        }

        [Fact]
        public void HelpItemPageReportsAnEmptyLinkAndALinkThatDoesNotParse()
        {
            var farm = Help_();
            string url = Pages + "ManageRenmeToHelpItem.aspx?mode=edit&id=2";
            // An empty link and a link that is not a web address are both refused, and the grid
            // still shows item 2's old link.
            Assert.Contains("Every help item entry needs a title and a link.", Submit(farm, url, null, "okayButton1", "linkTextBox=", "iconUrlTextBox=/i.png").Text);
            Assert.Contains("The link must be a web address", Submit(farm, url, null, "okayButton1", "linkTextBox=layout.png", "iconUrlTextBox=/i.png").Text);
            Assert.Contains("<td>https://media.example/layout.png</td>", farm.Get(Pages + "ManageRenmeToHelpItems.aspx").Text); // unchanged
        }

        [Fact]
        public void ExportDialogOpensTheDownloadOfTheChosenLocalesAndFormat()
        {
            var farm = Help_();
            // The id x is ignored, so two items are counted.
            string url = Pages + "ExportRenmeToHelpItems.aspx?itemIds=1,2,x&IsDlg=1", page = farm.Get(url).Text;
            Assert.Contains("You have selected to export 2 items.", page);
            Assert.Contains("Select at least one locale to export.", Submit(farm, url, page, "exportButton").Text);
            // Boxes 0 and 2 give the locales Default and 1031, as the download URL that the dialog
            // opens shows.
            page = Submit(farm, url, page, "exportButton", "localesCheckBoxList$0", "localesCheckBoxList$2", "exportFormatDropDownList=CSV").Text;
            Assert.Contains("window.open('DownloadRenmeToHelpItems.aspx?Locales=Default%2c1031&itemIds=1,2&Format=CSV'", page);
            Assert.Contains("window.frameElement.commitPopup();", page);
        }

        [Fact]
        public void DownloadAnswersTheItemsAsXmlOrCsv()
        {
            var farm = Help_();
            // An empty Locales value with item 2 exports only its entry with an empty locale,
            // wrapped in the import format.
            var xml = farm.Get(Pages + "DownloadRenmeToHelpItems.aspx?Locales=&itemIds=2&Format=XML");
            Assert.Equal("attachment;filename=\"RenmeToHelpItems.xml\"", xml.Headers["Content-Disposition"]);
            Assert.Matches("^<RenmeTo><RibbonItem [^>]* RenmeToUniqueId=\"8d7c0a52-5b1e-4f0e-9a51-2c3f4e5a6b02\" Title=\"Page layout\"><RenmeToXml><Items><Item Locale=\"\" Title=\"Page layout\"[^>]*/></Items></RenmeToXml></RibbonItem></RenmeTo>$", xml.Text);
            // Without itemIds every item is exported: a header line plus one line for each of the
            // five items.
            var csv = farm.Get(Pages + "DownloadRenmeToHelpItems.aspx?Locales=Default&Format=CSV");
            Assert.Equal("attachment;filename=\"RenmeToHelpItems.csv\"", csv.Headers["Content-Disposition"]);
            Assert.StartsWith("\"Title\",\"Modified\",\"Created\",\"UniqueId\",\"Group\",\"Locale\"", csv.Text);
            Assert.Contains(",\"Start\",\"\",\"Medium\",\"https://media.example/layout.png\",\"What is where on a page\",\"true\",\"Image\",", csv.Text);
            Assert.Equal(6, csv.Text.Trim().Split('\n').Length);
        }

        [Fact]
        public void DownloadOfChosenLocalesImportsOnAnotherProviderSite()
        {
            var farm = Help_();
            // Item 2's default version is first copied to 1031 (box 1), so the download carries
            // both locales.
            Submit(farm, Pages + "CopyRenmeToHelpItemsLocale.aspx?ids=2&locale=0&IsDlg=1", null, "copyButton", "localesCheckBoxList$1");
            string xml = farm.Get(Pages + "DownloadRenmeToHelpItems.aspx?Locales=Default%2c1031&itemIds=2&Format=XML").Text, other = "http://localhost:8080/sites/other/_layouts/15/ZentaRel.RenmeTo/";
            Assert.True(farm.Run("New-SPSite -Url http://localhost:8080/sites/other", "Set-RenmeToHelpProviderSite -Identity http://localhost:8080/sites/other"));
            // On the new provider site the uploaded item becomes item 1, with its 1031 version
            // kept.
            Assert.Contains("1 help items added", Submit(farm, other + "ImportRenmeToHelpItems.aspx?IsDlg=1", null, "importButton", "InputFile=items.xml:" + xml).Text);
            Assert.Equal("1_1031 Page layout", Rows(Submit(farm, other + "ManageRenmeToHelpItems.aspx", null, "localeDropDownList", "localeDropDownList=1031").Text));
        }

        [Fact]
        public void ImportUploadAddsTheItemsOfAnXmlFile()
        {
            var farm = Help_();
            string url = Pages + "ImportRenmeToHelpItems.aspx?IsDlg=1", page = farm.Get(url).Text, xml = "<RenmeTo><RibbonItem Title='Forms' RenmeToSize='Small' RenmeToScope=';#WebPage;#'>"
                + "<RenmeToXml><Items><Item Locale='' Title='Forms' Link='https://help.example/forms' /></Items></RenmeToXml></RibbonItem></RenmeTo>";
            // Checks in turn a missing file, a wrong extension and content that is not XML, then a
            // valid upload, which adds item 6.
            Assert.Contains("Choose a file to import.", Submit(farm, url, page, "importButton").Text);
            Assert.Contains("The file must be an XML file", Submit(farm, url, page, "importButton", "InputFile=items.txt:" + xml).Text);
            Assert.Contains("Data at the root level is invalid.", Submit(farm, url, page, "importButton", "InputFile=items.xml:not xml").Text);
            page = Submit(farm, url, page, "importButton", "InputFile=items.xml:" + xml).Text;
            Assert.Contains("alert('Import complete: 1 help items added, 0 help items updated.');window.frameElement.commitPopup();", page);
            Assert.StartsWith("6_Default Forms, ", Rows(farm.Get(Pages + "ManageRenmeToHelpItems.aspx").Text));
        }

        [Fact]
        public void ImportThatFailsAfterTheProgressPageSaysSoAndOpensTheFormAgain()
        {
            // The item's UniqueId matches example item 2 and its inner XML does not parse. The
            // failure after the progress page appears as an alert that sends the dialog back to
            // the form.
            string url = Pages + "ImportRenmeToHelpItems.aspx?IsDlg=1", xml = "<RenmeTo><RibbonItem RenmeToUniqueId='8d7c0a52-5b1e-4f0e-9a51-2c3f4e5a6b02'><RenmeToXml>not xml</RenmeToXml></RibbonItem></RenmeTo>";
            Assert.Contains("alert('Data at the root level is invalid. Line 1, position 1.');window.location.href='/sites/help/_layouts/15/ZentaRel.RenmeTo/ImportRenmeToHelpItems.aspx?IsDlg=1';",
                Submit(Help_(), url, null, "importButton", "InputFile=items.xml:" + xml).Text);
        }

        [Fact]
        public void CopyLocaleVersionsToAnotherLocale()
        {
            var farm = Help_();
            // Copies items 1 and 2 from locale 0 to box 1, and both then appear in the 1031 view.
            string url = Pages + "CopyRenmeToHelpItemsLocale.aspx?ids=1,2&locale=0&IsDlg=1", page = farm.Get(url).Text;
            Assert.Contains("Select at least one locale to copy to.", Submit(farm, url, page, "copyButton").Text);
            Assert.Contains("window.frameElement.commitPopup();", Submit(farm, url, page, "copyButton", "localesCheckBoxList$1").Text);
            string items = Pages + "ManageRenmeToHelpItems.aspx";
            Assert.Equal("2_1031 Page layout, 1_1031 Welcome video", Rows(Submit(farm, items, null, "localeDropDownList", "localeDropDownList=1031").Text));
        }

        [Fact]
        public void RenameGroupsAndSetTheirOrder()
        {
            var farm = Help_();
            string url = Pages + "RenameRenmeToHelpItemGroups.aspx?locale=0", page = farm.Get(url).Text;
            // Groups are listed by their order, so Start comes before Admin.
            Assert.Matches("(?s)Original0\">Start<.*Original1\">Admin<", page);
            Assert.Contains("No groups were found for the selected locale.", Submit(farm, url, page, "localeDropDownList", "localeDropDownList=1031").Text);
            // Each group is renamed and given a new place, and after the redirect the renamed
            // groups appear in the opposite order.
            var answer = Submit(farm, url, page, "renameButton", "New0=Getting started", "Sequence0=2", "New1=Administration", "Sequence1=1");
            Assert.Equal("/sites/help/_layouts/15/ZentaRel.RenmeTo/ManageRenmeToHelpItems.aspx", answer.Headers["Location"]);
            Assert.Matches("(?s)Original0\">Administration<.*Original1\">Getting started<", farm.Get(url).Text);
            Assert.Contains("<td>Getting started</td>", farm.Get(Pages + "ManageRenmeToHelpItems.aspx").Text);
        }

        [Fact]
        public void RenameGroupsShowsAGroupNameWithMarkupAsTextAndRenamesIt()
        {
            var farm = Help_();
            string file = Path.GetTempFileName();
            // The group name is escaped in the XML attribute, so the stored name contains markup.
            File.WriteAllText(file, "<RenmeTo><RibbonItem Title='Hints' RenmeToSize='Small' RenmeToScope=';#WebPage;#'><RenmeToXml><Items>"
                + "<Item Locale='' Title='Hints' Link='https://help.example/hints' Group='&lt;i&gt;Tips&lt;/i&gt;' /></Items></RenmeToXml></RibbonItem></RenmeTo>");
            Assert.True(farm.Run($"Import-RenmeToHelpItems -HelpProviderSite {Help} -InputFile {file}"), farm.Err.ToString());
            string url = Pages + "RenameRenmeToHelpItemGroups.aspx?locale=0", page = farm.Get(url).Text;
            // The page shows that name as text and does not render it; it is the third group, so
            // its fields end in 2.
            Assert.Contains("Original2\">&lt;i&gt;Tips&lt;/i&gt;</span>", page);
            Assert.Equal(302, Submit(farm, url, page, "renameButton", "New2=Tips").Status);
            Assert.Contains("Original2\">Tips</span>", farm.Get(url).Text);
        }
    }
}
