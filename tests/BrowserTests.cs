/*
 * Drives the pages' client scripts in headless Chromium against a `Farm` served over HTTP on a
 * port found free at start. `Served` builds the team site with imported help items and the help
 * consumer feature, licenses it and serves it. Each test then opens a `Chromium` on a page and
 * runs async script through `Eval`, which usually polls with `until` and returns a "|"-joined
 * string compared against the expected value. The `Chromium` class starts the browser with a
 * temporary profile and finds its DevTools port in a file the browser writes. It then connects a
 * WebSocket to the page target, where a background `Receive` thread hands replies to the waiting
 * `Send` call by id and queues events for `Load`. The dashboard test reuses the analytics helpers
 * to provision the databases and run the job.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;
using ZentaRel.RenmeTo.Data;

namespace ZentaRel.RenmeTo.Tests
{
    /// <summary>The pages' client scripts in headless Chromium, against the start's web front end (jobs J7-J10, J12, J13, J18, J20, J27, J29, J34).</summary>
    public class BrowserTests
    {
        // A port free when the tests begin, so that runs beside one another do not meet.
        private static readonly int Port = FreePort();
        /// <summary>
        /// Static initializers run in textual order, so `Port` is set before these URLs are built
        /// from it.
        /// </summary>
        private static readonly string Team = $"http://localhost:{Port}/sites/team", Page = Team + "/default.aspx";

        private static int FreePort()
        {
            // Port 0 on loopback makes the system assign a free port, which is read back and
            // released for the farm to serve on.
            var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        // The site of WebTests (example/content/WebHelpItems.xml, or the items given), licensed and served over HTTP.
        private static Farm Served(string items = null)
        {
            var farm = new Farm(true);
            // The harness output is shown if any of the site, provider, import or feature commands
            // fails.
            Assert.True(farm.Run($"New-SPSite -Url {Team}", $"Set-RenmeToHelpProviderSite -Identity {Team}",
                $"Import-RenmeToHelpItems -HelpProviderSite {Team} -InputFile {items ?? Path.Combine(Farm.Hive, "../example/content/WebHelpItems.xml")}",
                $"Enable-SPFeature -Identity ZentaRel.RenmeTo.HelpConsumer -Url {Team}"), farm.Err.ToString());
            farm.License(LicenseType.EnterpriseTrial);
            farm.Serve(Port);
            return farm;
        }

        /// <summary>
        /// A `string.Format` template: {0} is a container selector and {1} the exact text of the
        /// button or link to find. Any text spliced into it must contain no other braces.
        /// </summary>
        private const string Button = "[...document.querySelectorAll('{0} button, {0} a')].find(b => b.textContent == '{1}')";

        [Fact]
        public void HelpTabItemOpensInADialog()
        {
            Served();
            using (var chromium = new Chromium(Page))
            {
                // The item opens in a dialog frame, and the script waits for the frame and then
                // for the video inside it.
                string shown = chromium.Eval(string.Format(Button, "#RenmeToStandInRibbonTabs", "Welcome video") + @".click();
                    const frame = await until(() => document.querySelector('.ms-dlgFrame'));
                    const video = await until(() => frame.contentDocument.querySelector('video'));
                    return document.querySelector('.ms-dlgTitle').textContent + '|' + video.getAttribute('src');");
                // The dialog title text ends with the close button's × character.
                Assert.Equal("RenmeTo Training: Welcome video\u00d7|https://media.example/welcome.mp4", shown);
            }
        }

        [Fact]
        public void InlineHelpIconOpensThePanelAndLogsTheClick()
        {
            Served();
            using (var chromium = new Chromium(Page))
            {
                // The icon sits next to the search input. Its display is read before the toggle
                // (hidden), then after the toggle, the hover and the click; the panel is read only
                // once the `AddActivity` request has appeared among the resource entries.
                string shown = chromium.Eval(@"const icon = await until(() => document.querySelector('input[type=search] + img.renmeto-inlinehelp-icon'));
                    const off = getComputedStyle(icon).display;
                    document.getElementById('renmeto-inlinehelp-toggle').click();
                    icon.dispatchEvent(new MouseEvent('mouseover', { bubbles: true }));
                    icon.click();
                    await until(() => performance.getEntriesByType('resource').some(e => e.name.endsWith('Analytics.svc/AddActivity')));
                    const panel = document.getElementById('renmeto-inlinehelp-panel');
                    return [off, getComputedStyle(icon).display, icon.src.split('/').pop(), panel.className, panel.querySelector('h2').textContent,
                        panel.querySelector('p').textContent].join('|');");
                Assert.Equal("none|inline|helpiconhover.png|renmeto-inlinehelp-open|Search tips|Finding content", shown);
            }
        }

        [Fact]
        public void WebPartItemOpensItselfInThePanelOnItsFirstView()
        {
            string items = Path.GetTempFileName();
            // One item set to show itself on view, scoped to the web part, so that it opens on the
            // first visit with `ScopeKey` set.
            File.WriteAllText(items, "<RenmeTo><RibbonItem Title='Tour' RenmeToUniqueId='8d7c0a52-5b1e-4f0e-9a51-2c3f4e5a6b09' RenmeToSize='Large' RenmeToScope=';#RenmeToWebPart;#' RenmeToMetadataXml='&lt;Metadata&gt;&lt;AutoShowOnView&gt;1&lt;/AutoShowOnView&gt;&lt;/Metadata&gt;'>"
                + "<RenmeToXml><Items><Item Locale='' Title='Tour' Link='https://media.example/tour.mp4' Description='New here?' Group='Start' Viewer='DefaultVideo' /></Items></RenmeToXml></RibbonItem></RenmeTo>");
            Served(items);
            // Waits for the page's jQuery copy and the panel, then reports the panel class, its
            // heading and how many help item ids are queued for tracking.
            const string panel = "const panel = await until(() => window.renmeTojQuery && document.getElementById('renmeto-inlinehelp-panel'));\n"
                + "return [panel.className, panel.querySelector('h2').textContent, window._renmeToHelpItemIdsForTracking.length].join('|');";
            using (var chromium = new Chromium(Page + "?ScopeKey=RenmeToWebPart"))
            {
                Assert.Equal("renmeto-inlinehelp-open|Tour|0", chromium.Eval(panel));
                // Reloads and waits for the new page's load event before the second read.
                chromium.Eval("location.reload(); return '';", load: true);
                // On the second view the panel has no class and no heading, so the item is shown
                // only on its first view.
                Assert.Equal("||0", chromium.Eval(panel));
            }
        }

        [Fact]
        public void WebPartTabReplacesTheHelpTabAndOpensItsItems()
        {
            Served();
            using (var chromium = new Chromium(Page + "?OverrideTab=true"))
            {
                string shown = chromium.Eval(@"const tabs = [...document.querySelectorAll('#RenmeToStandInRibbonTabs > div')].map(t => t.id).join();
                    " + string.Format(Button, "#RenmeToStandInRibbonTabs", "Welcome video") + @".click();
                    const frame = await until(() => document.querySelector('.ms-dlgFrame'));
                    return tabs + '|' + (await until(() => frame.contentDocument.querySelector('video'))).getAttribute('src');");
                Assert.Equal("Ribbon.RenmeTo.HelpTabWebPart|https://media.example/welcome.mp4", shown);
            }
        }

        [Fact]
        public void WebPartItemOpensInANewWindowAndTheClickIsLogged()
        {
            Served();
            using (var chromium = new Chromium(Page))
            {
                // Wraps `window.open` to keep the new window, so the script can wait for the
                // item's image inside it.
                string shown = chromium.Eval(@"let opened; const open = window.open; window.open = (...a) => opened = open.apply(window, a);
                    " + string.Format(Button, ".ms-webpartzone-cell", "Page layout") + @".click();
                    const image = await until(() => opened.document.querySelector('img[alt=""Page layout""]'));
                    await until(() => performance.getEntriesByType('resource').some(e => e.name.endsWith('Analytics.svc/AddActivity')));
                    return opened.location.search.replace(/[0-9a-f]{8}-[0-9a-f-]{27}/g, 'x') + '|' + image.src;");
                Assert.Equal("?ItemId=2&ListId=x&WebId=x&SiteId=x&Locale=1033&IsDlg=0&PopOut=true|https://media.example/layout.png", shown);
            }
        }

        [Fact]
        public void DashboardShowsTheLoggedClicksByDayAndItem()
        {
            var farm = Served();
            var sql = AnalyticsTests.Provisioned(farm);
            // This browser is disposed after its single `Eval`, before the job runs and the
            // dashboard opens in a new one.
            using (var chromium = new Chromium(Page))
                chromium.Eval(@"for (const title of ['Page layout', 'Welcome video', 'Page layout']) {
                        const logged = performance.getEntriesByType('resource').filter(e => e.name.endsWith('Analytics.svc/AddActivity')).length;
                        " + string.Format(Button, "#RenmeToStandInRibbonTabs", "' + title + '") + @".click();
                        await until(() => performance.getEntriesByType('resource').filter(e => e.name.endsWith('Analytics.svc/AddActivity')).length > logged);
                    }
                    return '';");
            AnalyticsTests.RunTheJobWithAClickOfTheDayBefore(farm, sql);
            using (var chromium = new Chromium(Team + "/_layouts/15/ZentaRel.RenmeTo/Analytics.aspx"))
            {
                // Waits until all eight report tables are present, and returns the node list
                // itself as the truthy value.
                string shown = chromium.Eval(@"const tables = await until(() => document.querySelectorAll('.renmeto-analytics-reports table').length == 8
                        && document.querySelectorAll('.renmeto-analytics-reports table'));
                    const cells = t => [...t.querySelectorAll('tr')].slice(1).map(r => [...r.children].map(c => c.textContent).join(' '));
                    return cells(tables[0])[0].split(' ').slice(-2).join(' ') + '|' + cells(tables[5]).join();");
                // Yesterday's click (the first one again) and today's three; the ranking sorted by clicks.
                Assert.Equal("1 3|Open Page layout Start 1033 3 75,Open Welcome video Start 1033 1 25", shown);
            }
        }

        [Fact]
        public void EditModeGoesOnAndOffFromTheTab()
        {
            Served();
            // The first button in the tabs is the edit toggle; the `load` option waits for the
            // page it reloads.
            const string toggle = "document.querySelector('#RenmeToStandInRibbonTabs button').click(); return '';";
            const string state = "(document.getElementById('renmeto_editmode') ? 'on' : 'off') + '|' + [...document.querySelectorAll('#RenmeToStandInRibbonTabs button')].map(b => b.textContent).join()";
            using (var chromium = new Chromium(Page))
            {
                chromium.Eval(toggle, load: true);
                // In edit mode, clicking an item opens its edit form in the dialog instead of the
                // item itself.
                string shown = chromium.Eval("const before = " + state + ";\n" + string.Format(Button, "#RenmeToStandInRibbonTabs", "Welcome video")
                    + ".click();\nreturn before + '|' + (await until(() => document.querySelector('.ms-dlgFrame'))).getAttribute('src');");
                Assert.Equal("on|Stop Editing,Add Site Item,Welcome video,Page layout|" + Team + "/_layouts/15/ZentaRel.RenmeTo/ManageRenmeToHelpItem.aspx?mode=edit&id=1&IsDlg=1", shown);
                chromium.Eval(toggle, load: true);
                // After the second toggle the edit element and the edit-only buttons are gone.
                Assert.Equal("off|Edit Help,Welcome video,Page layout", chromium.Eval("return " + state + ";"));
            }
        }

        [Fact]
        public void ManageItemsTabDeletesAndCopiesTheSelectedRows()
        {
            Served();
            // `rows` lists the third cell of every selectable row, `before` keeps the list for
            // comparison, and the first two rows' boxes are ticked.
            const string run = "const rows = () => [...document.querySelectorAll('input.renmeto-select')].map(b => b.closest('tr').cells[2].textContent).join(), before = rows();\n"
                + "document.querySelectorAll('input.renmeto-select').forEach((b, i) => i < 2 && b.click());\n";
            // Opens the Copy menu, then leaves `Button`'s placeholders for the later
            // `string.Format` call. This works only because `run` contains no braces.
            const string copy = run + "document.getElementById('Ribbon.RenmeTo.ManageItemsTab.Copy').click();\n" + Button + ".click();\n";
            using (var chromium = new Chromium(Team + "/_layouts/15/ZentaRel.RenmeTo/ManageRenmeToHelpItems.aspx"))
            {
                // Deleting the first two of the five rows leaves these three; the wait ends when
                // the list differs from `before`.
                Assert.Equal("Search tips,Site settings,Welcome video", chromium.Eval(run + string.Format(Button, "#RenmeToStandInRibbonTabs", "Delete Items")
                    + ".click();\nreturn await until(() => rows() != before && rows());"));
                Assert.Equal("Search tips,Search tips (Copy),Site settings,Site settings (Copy),Welcome video",
                    chromium.Eval(string.Format(copy, "[role=menu]", "Copy Item") + "return await until(() => rows() != before && rows());"));
                // The `Source` parameter is removed from the dialog address before comparison.
                Assert.Equal("Copy Locale\u00d7|/sites/team/_layouts/15/ZentaRel.RenmeTo/CopyRenmeToHelpItemsLocale.aspx?locale=0&ids=4,6&IsDlg=1", chromium.Eval(string.Format(copy, "[role=menu]", "Copy Locale")
                    + "const src = (await until(() => document.querySelector('.ms-dlgFrame'))).getAttribute('src');\n"
                    + "return document.querySelector('.ms-dlgTitle').textContent + '|' + src.replace(/Source=[^&]*&/, '');"));
            }
        }

        /// <summary>Debian's chromium, headless with a new empty profile, on one page driven through the DevTools protocol.</summary>
        private sealed class Chromium : IDisposable
        {
            /// <summary>
            /// A limit on every single wait below: start, connect, replies and page loads.
            /// </summary>
            private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);
            /// <summary>
            /// Raises the serializer's size limit so that large DevTools messages, such as returned
            /// values, still deserialize.
            /// </summary>
            private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            /// <summary>
            /// A new profile directory per instance keeps browsers run beside one another apart.
            /// </summary>
            private readonly string profile = Path.Combine(Path.GetTempPath(), "renmeto-chromium-" + Guid.NewGuid().ToString("N"));
            private readonly Process process;
            private readonly ClientWebSocket socket = new ClientWebSocket();
            /// <summary>
            /// Protocol events (messages without an id), queued by `Receive` for `Load` to read.
            /// </summary>
            private readonly BlockingCollection<Dictionary<string, object>> messages = new BlockingCollection<Dictionary<string, object>>();
            /// <summary>
            /// The last request id used; incremented atomically in `Send`.
            /// </summary>
            private int id;

            public Chromium(string url)
            {
                Directory.CreateDirectory(profile);
                // `--remote-debugging-port=0` makes the browser pick a port and write it to
                // `DevToolsActivePort` in the profile; the browser starts on about:blank.
                process = Process.Start(new ProcessStartInfo("chromium", "--headless --no-sandbox --disable-gpu --disable-quic --no-first-run --disable-background-networking "
                    + $"--disable-component-update --disable-sync --remote-debugging-port=0 --user-data-dir={profile} about:blank")
                    { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true });
                // Reading both redirected streams asynchronously keeps the browser from blocking
                // on full output pipes.
                process.BeginErrorReadLine();
                process.BeginOutputReadLine();
                try
                {
                    string portFile = Path.Combine(profile, "DevToolsActivePort");
                    var clock = Stopwatch.StartNew();
                    // The file is ready once it has two lines, the port and the browser path;
                    // waiting stops if the browser exits or the timeout passes.
                    while (!File.Exists(portFile) || File.ReadAllText(portFile).Split('\n').Length < 2)
                    {
                        Assert.True(clock.Elapsed < Timeout && !process.HasExited, "Chromium did not start.");
                        Thread.Sleep(100);
                    }
                    // The first line is the port, and `/json/list` lists the debuggable targets.
                    string list = new WebClient().DownloadString($"http://127.0.0.1:{File.ReadAllLines(portFile)[0]}/json/list");
                    var page = Json.Deserialize<List<Dictionary<string, object>>>(list).First(t => (string)t["type"] == "page");
                    Assert.True(socket.ConnectAsync(new Uri((string)page["webSocketDebuggerUrl"]), CancellationToken.None).Wait(Timeout));
                    // A background thread, so it does not keep the test process alive.
                    new Thread(Receive) { IsBackground = true }.Start();
                    // Page events are only sent once the Page domain is enabled, and `Load` waits
                    // for them.
                    Send("Page.enable", null);
                    Load(() => Send("Page.navigate", new { url }));
                }
                catch (Exception)
                {
                    // A constructor that throws leaves nothing for a `using` block to dispose, so
                    // the browser and profile are cleaned up here before rethrowing.
                    Dispose();
                    throw;
                }
            }

            /// <summary>Runs an async function body in the page (with until(condition): its value once truthy, within 10 s) and
            /// gives back the string it returns; with load, then waits for the page that it makes the browser load.</summary>
            public string Eval(string body, bool load = false)
            {
                // The body is wrapped in an async function so it can use `await`. `until` calls
                // `f` every 50 ms, ignores its exceptions, resolves with its first truthy value
                // and rejects after `ms` (10 s by default).
                string script = "(async () => { const until = (f, ms = 10000) => new Promise((ok, fail) => { const t = Date.now(); (function poll() { "
                    + "let v; try { v = f(); } catch (e) { } if (v) ok(v); else if (Date.now() - t > ms) fail(new Error('timed out: ' + f)); else setTimeout(poll, 50); })(); });\n"
                    + body + "\n})()";
                Dictionary<string, object> result = null;
                // `awaitPromise` waits for the async function, `returnByValue` returns its value
                // as JSON, and `userGesture` runs the script as a user action.
                Action run = () => result = Send("Runtime.evaluate", new { expression = script, awaitPromise = true, returnByValue = true, userGesture = true });
                if (load)
                    Load(run);
                else
                    run();
                // A thrown error or a rejected `until` comes back as `exceptionDetails` and fails
                // the test with the whole reply.
                Assert.False(result.ContainsKey("exceptionDetails"), Json.Serialize(result));
                // The body has to return a string, since the value is cast to string.
                return (string)((Dictionary<string, object>)result["result"])["value"];
            }

            private void Load(Action navigate)
            {
                // Drains earlier events so that a previous page's load does not end this wait.
                while (messages.TryTake(out _))
                {
                }
                navigate();
                // The load that counts follows the top frame's navigation to the page (not the first about:blank's).
                var clock = Stopwatch.StartNew();
                for (bool navigated = false; ;)
                {
                    // Each event wait is bounded, and so is the whole loop.
                    Assert.True(messages.TryTake(out var message, Timeout) && clock.Elapsed < Timeout, "The page did not load.");
                    // Events without `params.frame` give a null frame; `Page.frameNavigated`
                    // always carries one.
                    var frame = message.TryGetValue("params", out object p) && ((Dictionary<string, object>)p).TryGetValue("frame", out object f) ? (Dictionary<string, object>)f : null;
                    // Only a top-frame navigation (no `parentId`) to a page other than about:blank
                    // counts; the load event that follows it ends the wait.
                    if ((string)message["method"] == "Page.frameNavigated" && !frame.ContainsKey("parentId") && (string)frame["url"] != "about:blank")
                        navigated = true;
                    else if ((string)message["method"] == "Page.loadEventFired" && navigated)
                        break;
                }
            }

            private Dictionary<string, object> Send(string method, object parameters)
            {
                var reply = new TaskCompletionSource<Dictionary<string, object>>();
                // The reply slot is registered under a fresh id before sending, so `Receive`
                // cannot get the answer before the slot exists.
                int n = Interlocked.Increment(ref id);
                replies[n] = reply;
                // An empty object stands in when there are no parameters, since `params` is
                // expected to be an object.
                byte[] bytes = Encoding.UTF8.GetBytes(Json.Serialize(new Dictionary<string, object> { ["id"] = n, ["method"] = method, ["params"] = parameters ?? new object() }));
                // `ClientWebSocket` allows only one send at a time, so sends are serialized on the
                // socket.
                lock (socket)
                    socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None).Wait(Timeout);
                Assert.True(reply.Task.Wait(Timeout), method + " got no answer.");
                // A failed command comes back with an error instead of a result, and its reply is
                // shown in the failure message.
                Assert.True(reply.Task.Result.ContainsKey("result"), Json.Serialize(reply.Task.Result));
                return (Dictionary<string, object>)reply.Task.Result["result"];
            }

            private readonly ConcurrentDictionary<int, TaskCompletionSource<Dictionary<string, object>>> replies = new ConcurrentDictionary<int, TaskCompletionSource<Dictionary<string, object>>>();

            private void Receive()
            {
                var buffer = new byte[1 << 16];
                var text = new MemoryStream();
                try
                {
                    while (socket.State == WebSocketState.Open)
                    {
                        // Blocks this thread until the next frame; frames are gathered in `text`
                        // until the message ends.
                        var part = socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).Result;
                        text.Write(buffer, 0, part.Count);
                        if (!part.EndOfMessage)
                            continue;
                        var message = Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(text.ToArray()));
                        text.SetLength(0);
                        // Messages with an id answer a `Send` waiting in `replies`; messages with
                        // only a method are events for `Load`.
                        if (message.TryGetValue("id", out object n) && replies.TryRemove((int)n, out var reply))
                            reply.SetResult(message);
                        else if (message.ContainsKey("method"))
                            messages.Add(message);
                    }
                }
                catch (Exception)
                {
                    // the browser has gone
                }
            }

            public void Dispose()
            {
                try
                {
                    // Kills the browser if it is still running and waits up to 5 seconds, so that
                    // the profile files are released before the directory is deleted.
                    if (!process.HasExited)
                        process.Kill();
                    process.WaitForExit(5000);
                    Directory.Delete(profile, true);
                }
                catch (Exception)
                {
                    // a profile file still held does not fail the test
                }
            }
        }
    }
}
