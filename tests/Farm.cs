using System;
using System.Collections.Specialized;
using System.IO;
using System.Text;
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

        public WebHost.Answer Get(string url, string cookie = null) =>
            host.Value.Process("GET", url, cookie == null ? null : new NameValueCollection { ["Cookie"] = cookie });

        public WebHost.Answer Post(string url, string json) =>
            host.Value.Process("POST", url, new NameValueCollection { ["Content-Type"] = "application/json; charset=utf-8" }, Encoding.UTF8.GetBytes(json));

        private sealed class Host : WebHost
        {
            // A new farm means a new front end: its cache starts empty.
            public void Reset()
            {
                foreach (System.Collections.DictionaryEntry entry in HttpRuntime.Cache)
                    HttpRuntime.Cache.Remove((string)entry.Key);
            }

            public void SetLicense(License license) => HttpRuntime.Cache.Insert("RenmeTo::LicenseKey", license);
        }
    }
}
