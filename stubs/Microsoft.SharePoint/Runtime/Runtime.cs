// Stand-in for SharePoint's request pipeline: Microsoft.SharePoint.ApplicationRuntime.SPRequestModule and the WCF
// service host factory that SharePoint's .svc files name (Microsoft.SharePoint.Client.Services); not Microsoft's code.
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Threading;
using System.Web;
using System.Web.Compilation;
using System.Web.UI;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.ApplicationRuntime;

namespace Microsoft.SharePoint.ApplicationRuntime
{
    // Sets SPContext for the site collection and root web that the URL names (and the list a List query-string id
    // names), and serves the shared files (_layouts/15, _vti_bin, _controltemplates/15, default.aspx) of every site
    // collection from the web root, as SharePoint's virtual path provider does. A page's unhandled exception gets
    // SharePoint's error page.
    public sealed class SPRequestModule : IHttpModule
    {
        private static readonly string[] Shared = { "/_layouts/15/", "/_vti_bin/", "/_controltemplates/15/", "/_admin/" };

        public void Init(HttpApplication application)
        {
            application.BeginRequest += (sender, e) => BeginRequest(((HttpApplication)sender).Context);
            application.PreRequestHandlerExecute += (sender, e) => PostBackToRequestedUrl(((HttpApplication)sender).Context);
            application.Error += (sender, e) => ShowError(((HttpApplication)sender).Context);
        }

        public void Dispose()
        {
        }

        private static void BeginRequest(HttpContext context)
        {
            // Mono's WCF leaves its operation's ambient transaction on the thread; a request starts without one, as
            // under IIS (else SqlClient enlists the request's connections in it).
            System.Transactions.Transaction.Current = null;
            var request = context.Request;
            string path = request.FilePath;
            if (SPFarm.Local != null && SPWebApplication.Lookup(request.Url) != null && SPSite.Exists(request.Url))
            {
                var site = new SPSite(request.Url.GetLeftPart(UriPartial.Path));
                var spContext = SPContext.GetContext(site.RootWeb);
                if (Guid.TryParse(request.QueryString["List"], out Guid listId))
                    spContext.List = site.RootWeb.Lists.Cast<SPList>().FirstOrDefault(l => l.ID == listId);
                SPContext.Current = spContext;
                UseCultureOf(site.RootWeb);

                string shared = path.Substring(site.ServerRelativeUrl.TrimEnd('/').Length);
                if (shared == "" || shared == "/")
                    shared = "/default.aspx";
                if (shared.Equals("/default.aspx", StringComparison.OrdinalIgnoreCase) || Shared.Any(s => shared.StartsWith(s, StringComparison.OrdinalIgnoreCase)))
                    path = shared;
            }
            path = MatchCase(path);
            if (path != request.FilePath)
            {
                context.Items[typeof(SPRequestModule)] = request.FilePath + request.PathInfo + request.Url.Query;
                context.RewritePath(path, null, null); // path info and query string stay
            }
        }

        // 500 with the message of the exception that the page threw (ASP.NET's HttpUnhandledException taken off), no stack.
        private static void ShowError(HttpContext context)
        {
            if (!(context.Server.GetLastError() is HttpUnhandledException error))
                return;
            context.ClearError();
            context.Response.Clear();
            context.Response.StatusCode = 500;
            context.Response.ContentType = "text/html";
            context.Response.Write("<!DOCTYPE html><html><head><title>Error</title></head><body><h1>Sorry, something went wrong</h1><p>"
                + HttpUtility.HtmlEncode((error.InnerException ?? error).Message) + "</p></body></html>");
        }

        // URLs name files whatever their case (as IIS does); the web root's files keep theirs.
        private static string MatchCase(string path)
        {
            string folder = HttpRuntime.AppDomainAppPath, matched = "";
            foreach (string segment in path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string name = Directory.Exists(folder) ? Directory.EnumerateFileSystemEntries(folder).Select(Path.GetFileName)
                    .OrderBy(n => n != segment).FirstOrDefault(n => n.Equals(segment, StringComparison.OrdinalIgnoreCase)) : null;
                if (name == null)
                    return path;
                folder = Path.Combine(folder, name);
                matched += "/" + name;
            }
            return matched.Length > 0 ? matched : path;
        }

        // The request runs in the web's language and regional settings.
        internal static void UseCultureOf(SPWeb web)
        {
            Thread.CurrentThread.CurrentCulture = web.Locale;
            Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo((int)web.Language);
        }

        // A page served for a site collection posts back to the URL it was requested by, not to the shared file.
        private static void PostBackToRequestedUrl(HttpContext context)
        {
            if (context.Handler is Page page && context.Items[typeof(SPRequestModule)] is string requested)
                page.PreRenderComplete += (sender, e) =>
                {
                    if (page.Form != null)
                        page.Form.Action = requested;
                };
        }
    }
}

namespace Microsoft.SharePoint.Client.Services
{
    // Named by the .svc files. The endpoints come from the web.config; every site collection's URL of the same
    // .svc file reaches the one host (the request module serves them all from the web root).
    public class MultipleBaseAddressWebServiceHostFactory : ServiceHostFactory
    {
        public override ServiceHostBase CreateServiceHost(string constructorString, Uri[] baseAddresses)
        {
            var type = Type.GetType(constructorString)
                ?? BuildManager.GetReferencedAssemblies().Cast<Assembly>().Select(a => a.GetType(constructorString)).FirstOrDefault(t => t != null)
                ?? throw new InvalidOperationException("The service type '" + constructorString + "' could not be found.");
            var host = CreateServiceHost(type, baseAddresses);
            // Mono's ServiceHost takes only its own behaviour attributes from the service type (and cannot validate
            // AspNetCompatibilityRequirements); .NET also takes the service's own ones (RenmeToServiceBehavior).
            foreach (var behavior in type.GetCustomAttributes(true).OfType<IServiceBehavior>().Where(b => b.GetType().Assembly != typeof(ServiceHost).Assembly))
                host.Description.Behaviors.Add(behavior);
            host.Description.Behaviors.Add(new RequestContextBehavior());
            return host;
        }

        // Mono's WCF runs an operation without its request's HttpContext (ASP.NET compatibility is not implemented
        // there); this gives the operation that context back (so also SPContext.Current and the web's culture).
        private sealed class RequestContextBehavior : IServiceBehavior, IDispatchMessageInspector
        {
            private const BindingFlags Flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

            public void AddBindingParameters(ServiceDescription description, ServiceHostBase host, Collection<ServiceEndpoint> endpoints, BindingParameterCollection parameters)
            {
            }

            public void Validate(ServiceDescription description, ServiceHostBase host)
            {
            }

            public void ApplyDispatchBehavior(ServiceDescription description, ServiceHostBase host)
            {
                foreach (ChannelDispatcher channel in host.ChannelDispatchers)
                    foreach (EndpointDispatcher endpoint in channel.Endpoints)
                        endpoint.DispatchRuntime.MessageInspectors.Add(this);
            }

            public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
            {
                // Mono keeps the request's HttpContext in its request context (Context.Source), which is not public.
                object requestContext = OperationContext.Current?.RequestContext;
                object info = requestContext?.GetType().GetProperty("Context", Flags)?.GetValue(requestContext);
                HttpContext.Current = info?.GetType().GetProperty("Source", Flags)?.GetValue(info) as HttpContext;
                if (SPContext.Current?.Web != null)
                    SPRequestModule.UseCultureOf(SPContext.Current.Web);
                return null;
            }

            public void BeforeSendReply(ref Message reply, object correlationState) => HttpContext.Current = null;
        }
    }
}
