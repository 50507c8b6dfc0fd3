// Stand-in for SharePoint's Microsoft.SharePoint.PowerShell pipe binds (SPCmdletPipeBindBase,
// SPCmdletPipeBind<T>, SPSitePipeBind); not Microsoft's code.
using System;
using System.IO;

namespace Microsoft.SharePoint.PowerShell
{
    public abstract class SPCmdletPipeBindBase
    {
    }

    public abstract class SPCmdletPipeBind<T> : SPCmdletPipeBindBase where T : class
    {
        private readonly T instance;

        protected SPCmdletPipeBind() { }

        protected SPCmdletPipeBind(T instance)
        {
            this.instance = instance ?? throw new ArgumentNullException(nameof(instance));
            Discover(instance);
        }

        protected abstract void Discover(T instance);

        public virtual T Read() => instance;
    }

    // Made from a site URL or id (text, as typed at the shell) or from an SPSite; Read opens the site anew.
    public sealed class SPSitePipeBind : SPCmdletPipeBind<SPSite>
    {
        private Guid id;
        private string url;

        public SPSitePipeBind(string inputObject)
        {
            if (!Guid.TryParse(inputObject, out id))
            {
                url = inputObject?.Trim();
                if (!Uri.TryCreate(url, UriKind.Absolute, out _))
                {
                    throw new SPCmdletPipeBindException("The SPSitePipeBind object could not be created from '" + inputObject + "': it is neither a GUID nor an absolute URL.");
                }
            }
        }

        public SPSitePipeBind(Guid inputObject)
        {
            id = inputObject;
        }

        public SPSitePipeBind(SPSite inputObject) : base(inputObject) { }

        protected override void Discover(SPSite instance)
        {
            id = instance.ID;
        }

        public override SPSite Read()
        {
            try
            {
                if (url == null)
                {
                    return new SPSite(id);
                }
                // new SPSite(url) opens the site collection holding url; the pipe bind wants that very one.
                var site = new SPSite(url);
                if (Normal(site.Url) == Normal(url))
                {
                    return site;
                }
                site.Dispose();
            }
            catch (FileNotFoundException)
            {
            }
            throw new SPCmdletPipeBindException("Cannot find an SPSite object with Id or Url: " + (url ?? id.ToString()) + ".");
        }

        private static string Normal(string url) => new Uri(url).AbsoluteUri.TrimEnd('/').ToLowerInvariant();
    }
}
