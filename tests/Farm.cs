using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Microsoft.SharePoint;
using RenmeTo.Example;
using Xunit;
using ZentaRel.RenmeTo.Data;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZentaRel.RenmeTo.Tests
{
    /// <summary>A new stand-in farm with the solution deployed, made and driven by the start's command shell.</summary>
    public sealed class Farm
    {
        /// <summary>The folder playing the hive root (src/).</summary>
        public static readonly string Hive = CommandShell.FindHiveRoot(AppDomain.CurrentDomain.BaseDirectory);

        // The start's web application domain, made once: Mono's ApplicationHost clears the pages compiled for the one before.
        private static readonly Lazy<Host> host = new Lazy<Host>(() => WebHost.Create<Host>(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "web")));

        public readonly StringWriter Out = new StringWriter(), Err = new StringWriter();
        private readonly CommandShell shell;

        /// <summary>With web, the farm lives in the start's web application domain and requests reach it.</summary>
        public Farm(bool web = false)
        {
            SPContext.Current = null;
            shell = web ? host.Value.NewShell(Out, Err) : new CommandShell(Out, Err);
            if (web)
                host.Value.Reset();
            shell.CreateFarm(Hive);
        }

        /// <summary>Runs each line as the start does; true when none failed.</summary>
        public bool Run(params string[] lines)
        {
            bool ok = true;
            foreach (string line in lines)
            {
                ok &= shell.Run(line);
            }
            return ok;
        }

        /// <summary>Test only: a licence in the front end's cache, where LicenseManagement.GetCachedLicense finds it.</summary>
        public void License(LicenseType type) => host.Value.SetLicense(new License { LicenseType = type, CompanyName = "Example Ltd", ContactName = "Ann Example", ContactEmail = "ann@example.com" });

        /// <summary>Test only: runs a line inside a request's context, where the licence check reads the licence that License cached.</summary>
        public bool RunInRequest(string line) => host.Value.RunInRequest(shell, line);

        /// <summary>Serves HTTP on 127.0.0.1:port as the start's --port does (the listener stays for the next farms).</summary>
        public void Serve(int port)
        {
            lock (served)
                if (served.Add(port))
                    host.Value.Listen(port);
        }

        private static readonly System.Collections.Generic.HashSet<int> served = new System.Collections.Generic.HashSet<int>();

        public WebHost.Answer Get(string url, string cookie = null) =>
            Get(url, cookie == null ? null : new NameValueCollection { ["Cookie"] = cookie });

        public WebHost.Answer Get(string url, NameValueCollection headers) => host.Value.Process("GET", url, headers);

        public WebHost.Answer Post(string url, string json) =>
            Post(url, Encoding.UTF8.GetBytes(json), "application/json; charset=utf-8");

        public WebHost.Answer Post(string url, byte[] body, string contentType) =>
            host.Value.Process("POST", url, new NameValueCollection { ["Content-Type"] = contentType }, body);

        /// <summary>Posts a page (a GET's answer from url) back as a browser does: its hidden and text inputs, checked boxes,
        /// text areas and selected options (__VIEWSTATE, __EVENTVALIDATION...), with the fields "name=value" set, each name
        /// the end of a control's name in the page (a button's name clicks it).</summary>
        public WebHost.Answer PostBack(string url, string page, params string[] fields)
        {
            Func<string, string, string> attr = (tag, name) => HttpUtility.HtmlDecode(Regex.Match(tag, "\\b" + name + "=\"([^\"]*)\"").Groups[1].Value);
            var form = new NameValueCollection();
            foreach (Match m in Regex.Matches(page, "<input\\b(?:[^>\"]|\"[^\"]*\")*>"))
                if (!Regex.IsMatch(attr(m.Value, "type"), "^(submit|button|image|checkbox|radio)$") || m.Value.Contains("checked=\"checked\""))
                    form[attr(m.Value, "name")] = m.Value.Contains("checked=\"checked\"") && !m.Value.Contains(" value=\"") ? "on" : attr(m.Value, "value"); // a box's default value
            foreach (Match m in Regex.Matches(page, "(<textarea\\b(?:[^>\"]|\"[^\"]*\")*>)\\r?\\n?(.*?)</textarea>", RegexOptions.Singleline))
                form[attr(m.Groups[1].Value, "name")] = HttpUtility.HtmlDecode(m.Groups[2].Value);
            foreach (Match m in Regex.Matches(page, "(<select\\b(?:[^>\"]|\"[^\"]*\")*>)(.*?)</select>", RegexOptions.Singleline))
            {
                var options = Regex.Matches(m.Groups[2].Value, "<option\\b[^>]*>").Cast<Match>().Select(o => o.Value).ToList();
                if (options.Count > 0)
                    form[attr(m.Groups[1].Value, "name")] = attr(options.FirstOrDefault(o => o.Contains("selected=\"selected\"")) ?? options[0], "value");
            }
            form.Remove("");
            var names = Regex.Matches(page, "<(?:input|textarea|select)\\b[^>]*\\bname=\"([^\"]+)\"").Cast<Match>().Select(m => HttpUtility.HtmlDecode(m.Groups[1].Value)).ToList();
            foreach (string field in fields)
            {
                string key = field.Substring(0, field.IndexOf('='));
                form[names.Single(n => n == key || n.EndsWith("$" + key))] = field.Substring(key.Length + 1);
            }
            string body = string.Join("&", form.AllKeys.Select(k => HttpUtility.UrlEncode(k) + "=" + HttpUtility.UrlEncode(form[k])));
            return Post(url, Encoding.UTF8.GetBytes(body), "application/x-www-form-urlencoded");
        }

        /// <summary>The diagnostics log (ULS traces) that the front end's domain wrote since the farm was made.</summary>
        public string Log => host.Value.ReadLog();

        private sealed class Host : WebHost
        {
            private readonly StringWriter log = new StringWriter();

            public Host() => System.Diagnostics.Trace.Listeners.Add(new System.Diagnostics.TextWriterTraceListener(log));

            public string ReadLog() => log.ToString();

            // A new farm means a new front end: its cache, its analytics databases and its log start empty.
            public void Reset()
            {
                foreach (System.Collections.DictionaryEntry entry in HttpRuntime.Cache)
                    HttpRuntime.Cache.Remove((string)entry.Key);
                foreach (var type in new[] { typeof(StagingDatabase), typeof(WarehouseDatabase) })
                {
                    type.GetField("_current", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
                    type.GetField("_expires", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, DateTime.MinValue);
                }
                log.GetStringBuilder().Clear();
            }

            public void SetLicense(License license) => HttpRuntime.Cache.Insert("RenmeTo::LicenseKey", license);

            public bool RunInRequest(CommandShell shell, string line)
            {
                HttpContext.Current = new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(TextWriter.Null));
                try
                {
                    return shell.Run(line);
                }
                finally
                {
                    HttpContext.Current = null;
                }
            }
        }
    }
}
