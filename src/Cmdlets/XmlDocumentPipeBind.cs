/*
 * Lets a cmdlet parameter accept XML as an XmlDocument, a path to an existing file, or raw XML
 * text. Each form is reduced to its outer XML string. Read parses that string into a new
 * XmlDocument on every call, so edits a caller makes to one returned document never reach later
 * reads.
 */
using System.Xml;
using System.IO;
using Microsoft.SharePoint.PowerShell;

namespace ZentaRel.RenmeTo.Cmdlets
{
    public sealed class XmlDocumentPipeBind : SPCmdletPipeBind<XmlDocument>
    {
        private string _xml;

        public XmlDocumentPipeBind(XmlDocument instance) : base(instance) 
        {
            _xml = instance.OuterXml;
        }

        public XmlDocumentPipeBind(string inputString) 
        {
            XmlDocument input = new XmlDocument();
            // With no resolver, external DTDs and entities are not fetched while loading.
            input.XmlResolver = null;
            try
            {
                // A string naming an existing file is loaded from disk; any other string is parsed
                // as XML. Either kind of failure becomes the same pipe-bind exception.
                if (File.Exists(inputString))
                {
                    input.Load(inputString);
                }
                else
                {
                    input.LoadXml(inputString);
                }
            }
            catch
            {
                throw new SPCmdletPipeBindException("The input string is not a valid XML file.");
            }
            _xml = input.OuterXml;
        }

        protected override void Discover(XmlDocument instance)
        {
            _xml = instance.OuterXml;
        }

        public override XmlDocument Read()
        {
            // An empty stored string yields null instead of a parse error.
            if (string.IsNullOrEmpty(_xml))
                return null;
            XmlDocument xmldoc = new XmlDocument();
            xmldoc.XmlResolver = null;
            xmldoc.LoadXml(_xml);
            return xmldoc;
        }
    }
}
