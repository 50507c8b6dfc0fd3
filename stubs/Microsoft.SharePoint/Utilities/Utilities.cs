// Stand-in for SharePoint's Microsoft.SharePoint.Utilities (called members only); not Microsoft's code.
// Setup paths and resource files are read from the farm's hive root folder (SPFarm.HiveRoot).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint.Utilities
{
    public enum SPDateFormat { DateOnly = 0, DateTime = 1, TimeOnly = 2 }

    [Flags]
    public enum SPRedirectFlags { Default = 0, CheckUrl = 1, Trusted = 2, RelativeToLayoutsPage = 4, UseSource = 8, Static = 16, DoNotEndResponse = 32 }

    public static class SPUtility
    {
        static readonly ConcurrentDictionary<string, Dictionary<string, string>> resourceFiles = new ConcurrentDictionary<string, Dictionary<string, string>>();

        // The hive is on a Windows file system: a path names its folders and files whatever their case
        // (TEMPLATE\Images is the hive's TEMPLATE/IMAGES).
        static string HivePath(string sub)
        {
            string path = SPFarm.Local.HiveRoot;
            foreach (string part in (sub ?? "").Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string next = Path.Combine(path, part);
                path = File.Exists(next) || Directory.Exists(next) || !Directory.Exists(path) ? next
                    : Directory.EnumerateFileSystemEntries(path).FirstOrDefault(e => Path.GetFileName(e).Equals(part, StringComparison.OrdinalIgnoreCase)) ?? next;
            }
            return (sub ?? "").EndsWith("\\") || (sub ?? "").EndsWith("/") ? path + Path.DirectorySeparatorChar : path;
        }

        /// <summary>
        /// The version argument is ignored and every path is resolved under the one hive root,
        /// whereas SharePoint picks the setup folder of the version asked for (the 14 or the 15
        /// hive).
        /// </summary>
        public static string GetVersionedGenericSetupPath(string sub, int version) => HivePath(sub);
        public static string GetCurrentGenericSetupPath(string sub) => HivePath(sub);
        /// <summary>
        /// The site is ignored and the answer is always _layouts/15, whereas SharePoint gives
        /// _layouts for a site collection still in 14 compatibility mode.
        /// </summary>
        public static string GetLayoutsFolder(SPSite site) => "_layouts/15";

        // "$Resources:Key" (or "$Resources:File,Key") from <hive>/Resources/<File>[.<culture>].resx; the text is
        // returned unchanged when it names no resource that exists.
        public static string GetLocalizedString(string source, string defaultResourceFile, uint language)
        {
            const string prefix = "$Resources:";
            if (source == null || !source.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return source;
            string key = source.Substring(prefix.Length), file = defaultResourceFile;
            int comma = key.IndexOf(',');
            if (comma >= 0) { file = key.Substring(0, comma); key = key.Substring(comma + 1); }
            string culture = "";
            try { culture = CultureInfo.GetCultureInfo((int)language).Name; } catch (CultureNotFoundException) { }
            foreach (var name in new[] { $"{file}.{culture}.resx", $"{file}.resx" })
            {
                var strings = resourceFiles.GetOrAdd(HivePath(Path.Combine("Resources", name)), path => !File.Exists(path)
                    ? new Dictionary<string, string>()
                    : XDocument.Load(path).Root.Elements("data").ToDictionary(d => (string)d.Attribute("name"), d => (string)d.Element("value")));
                if (strings.TryGetValue(key, out string value)) return value;
            }
            return sharePointStrings.TryGetValue(file + "," + key, out string own) ? own : source;
        }

        // SharePoint's own resource files are not in this hive: the texts the product asks of them.
        static readonly Dictionary<string, string> sharePointStrings = new Dictionary<string, string> { ["SP.Res,Close"] = "Close" };

        public static string FormatDate(SPWeb web, DateTime date, SPDateFormat format)
        {
            var culture = web?.Locale ?? CultureInfo.CurrentCulture;
            return date.ToString(format == SPDateFormat.DateOnly ? "d" : format == SPDateFormat.TimeOnly ? "t" : "g", culture);
        }

        // Static and RelativeToLayoutsPage URLs are relative to the current web's _layouts/15 folder;
        // UseSource prefers a local Source query-string value.
        public static bool Redirect(string url, SPRedirectFlags flags, HttpContext context)
        {
            string target = url;
            string source = context.Request.QueryString["Source"];
            if ((flags & SPRedirectFlags.UseSource) != 0 && !string.IsNullOrEmpty(source) && source.StartsWith("/") && !source.StartsWith("//"))
            {
                target = source;
            }
            else if ((flags & (SPRedirectFlags.Static | SPRedirectFlags.RelativeToLayoutsPage)) != 0 && !url.StartsWith("/") && !url.Contains("://"))
            {
                string web = SPContext.Current?.Web?.ServerRelativeUrl ?? "/";
                target = SPUrlUtility.CombineUrl(SPUrlUtility.CombineUrl(web, GetLayoutsFolder(null)), url);
            }
            context.Response.Redirect(target, (flags & SPRedirectFlags.DoNotEndResponse) == 0);
            return true;
        }

        // Sign-in is stood in for (DESIGN.md): every request comes from the site owner, so the digest holds.
        public static bool ValidateFormDigest() => true;
    }

    public static class SPHttpUtility
    {
        public static string HtmlEncode(string s) => HttpUtility.HtmlEncode(s);
        public static string NoEncode(string s) => s;
        public static string EcmaScriptStringLiteralEncode(string s) => HttpUtility.JavaScriptStringEncode(s);
        public static string UrlKeyValueEncode(string s) => s == null ? null : Uri.EscapeDataString(s);
        public static string UrlEncodeFilenameForHttpHeader(string s) => s == null ? null : Uri.EscapeDataString(s);
    }

    public static class SPUrlUtility
    {
        public static string CombineUrl(string baseUrl, string relativeUrl)
        {
            baseUrl = baseUrl ?? "";
            relativeUrl = relativeUrl ?? "";
            if (baseUrl.Length == 0) return relativeUrl;
            if (relativeUrl.Length == 0) return baseUrl;
            return baseUrl.TrimEnd('/') + "/" + relativeUrl.TrimStart('/');
        }

        public static bool IsLegalFileName(string name) =>
            !string.IsNullOrWhiteSpace(name) && name.IndexOfAny("~\"#%&*:<>?\\/{|}".ToCharArray()) < 0
            && !name.StartsWith(".") && !name.EndsWith(".") && !name.Contains("..");
    }

    /// <summary>
    /// Measures and records nothing, unlike SharePoint's scope, which times the code it wraps for
    /// the ULS logs and the Developer Dashboard.
    /// </summary>
    public sealed class SPMonitoredScope : IDisposable
    {
        public SPMonitoredScope(string name) { }
        public void Dispose() { }
    }

    public static class SPResource
    {
        static readonly Dictionary<string, string> strings = new Dictionary<string, string>
        {
            ["FileAlreadyCheckedOutError"] = "The file \"{0}\" is checked out for editing by {1} since {2}.",
        };

        public static string GetString(string name, params object[] values) =>
            strings.TryGetValue(name, out string text) ? string.Format(text, values) : name;
    }
}
