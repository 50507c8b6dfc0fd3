// Stand-in for SharePoint's Microsoft.SharePoint features: definitions read from
// <hive>/TEMPLATE/FEATURES/*/feature.xml, activation with element manifests and receivers (called
// members only); not Microsoft's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    public enum SPFeatureScope { Farm, WebApplication, Site, Web }

    public class SPFeatureDefinition
    {
        readonly List<string> manifests;

        internal SPFeatureDefinition(string featureXml)
        {
            var doc = new XmlDocument();
            doc.Load(featureXml);
            var root = doc.DocumentElement;
            string Attr(string name) => root.HasAttribute(name) && root.GetAttribute(name) != "" ? root.GetAttribute(name) : null;
            RootDirectory = Path.GetDirectoryName(Path.GetFullPath(featureXml));
            DisplayName = Path.GetFileName(RootDirectory);
            Id = new Guid(Attr("Id"));
            Scope = (SPFeatureScope)Enum.Parse(typeof(SPFeatureScope), Attr("Scope"), true);
            Version = new Version(Attr("Version") ?? "0.0.0.0");
            ReceiverAssembly = Attr("ReceiverAssembly");
            ReceiverClass = Attr("ReceiverClass");
            // Farm and web application features activate when their solution is deployed, unless told not to.
            ActivateOnDefault = !"false".Equals(Attr("ActivateOnDefault"), StringComparison.OrdinalIgnoreCase);
            manifests = Children(root, "ElementManifests").SelectMany(e => Children(e, "ElementManifest")).Select(e => e.GetAttribute("Location")).ToList();
            Properties = new SPFeaturePropertyCollection(Children(root, "Properties").SelectMany(e => Children(e, "Property"))
                .Select(p => new SPFeatureProperty(p.GetAttribute("Key"), p.GetAttribute("Value"))));
        }

        public Guid Id { get; }
        public string DisplayName { get; }
        public string RootDirectory { get; }
        public SPFeatureScope Scope { get; }
        public Version Version { get; }
        public string ReceiverAssembly { get; }
        public string ReceiverClass { get; }
        public bool ActivateOnDefault { get; }
        public SPFeaturePropertyCollection Properties { get; }

        // The child elements of every <Elements> manifest, read anew on each call.
        public SPElementDefinitionCollection GetElementDefinitions(CultureInfo ci) =>
            new SPElementDefinitionCollection(manifests.SelectMany(location =>
            {
                var doc = new XmlDocument();
                doc.Load(Path.Combine(RootDirectory, LocalPath(location)));
                return doc.DocumentElement.ChildNodes.OfType<XmlElement>().Select(e => new SPElementDefinition(e.LocalName, e, this));
            }).ToList());

        internal static IEnumerable<XmlElement> Children(XmlNode node, string name) =>
            node.ChildNodes.OfType<XmlElement>().Where(e => e.LocalName == name);

        internal static string LocalPath(string path) => path.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);

        // The receiver's assembly is found by simple name among the loaded ones, else loaded by that name.
        internal SPFeatureReceiver CreateReceiver()
        {
            if (ReceiverClass == null) return null;
            string name = new AssemblyName(ReceiverAssembly).Name;
            var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => string.Equals(a.GetName().Name, name, StringComparison.OrdinalIgnoreCase))
                ?? Assembly.Load(name);
            return (SPFeatureReceiver)Activator.CreateInstance(assembly.GetType(ReceiverClass, true));
        }
    }

    public class SPFeatureDefinitionCollection : IEnumerable<SPFeatureDefinition>
    {
        readonly SPFarm farm;
        List<SPFeatureDefinition> definitions;

        internal SPFeatureDefinitionCollection(SPFarm farm) { this.farm = farm; }

        List<SPFeatureDefinition> Definitions
        {
            get
            {
                if (definitions != null) return definitions;
                // Every feature.xml in a folder under TEMPLATE/FEATURES counts, read once and then
                // cached for this collection's life; SharePoint lists only the features installed
                // in the farm.
                string features = farm.HiveRoot == null ? null : Path.Combine(farm.HiveRoot, "TEMPLATE", "FEATURES");
                return definitions = features == null || !Directory.Exists(features) ? new List<SPFeatureDefinition>()
                    : Directory.GetDirectories(features).OrderBy(d => d, StringComparer.Ordinal)
                        .SelectMany(d => Directory.GetFiles(d).Where(f => Path.GetFileName(f).Equals("feature.xml", StringComparison.OrdinalIgnoreCase)))
                        .Select(f => new SPFeatureDefinition(f)).ToList();
            }
        }

        public SPFeatureDefinition this[Guid featureId] => Definitions.FirstOrDefault(d => d.Id == featureId);
        public SPFeatureDefinition this[string name] => Definitions.FirstOrDefault(d => d.DisplayName.Equals(name, StringComparison.OrdinalIgnoreCase));
        public IEnumerator<SPFeatureDefinition> GetEnumerator() => Definitions.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class SPFeatureProperty
    {
        internal SPFeatureProperty(string name, string value) { Name = name; Value = value; }
        public string Name { get; }
        public string Value { get; }
    }

    public class SPFeaturePropertyCollection : IEnumerable<SPFeatureProperty>
    {
        readonly List<SPFeatureProperty> items;
        internal SPFeaturePropertyCollection(IEnumerable<SPFeatureProperty> items) { this.items = items.ToList(); }
        public SPFeatureProperty this[string key] => items.FirstOrDefault(p => p.Name == key);
        public IEnumerator<SPFeatureProperty> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class SPElementDefinition
    {
        internal SPElementDefinition(string elementType, XmlNode xmlDefinition, SPFeatureDefinition featureDefinition)
        {
            ElementType = elementType; XmlDefinition = xmlDefinition; FeatureDefinition = featureDefinition;
        }

        public string ElementType { get; }
        public XmlNode XmlDefinition { get; }
        public SPFeatureDefinition FeatureDefinition { get; }
    }

    public class SPElementDefinitionCollection : IEnumerable<SPElementDefinition>
    {
        readonly List<SPElementDefinition> items;
        internal SPElementDefinitionCollection(List<SPElementDefinition> items) { this.items = items; }
        public int Count => items.Count;
        public IEnumerator<SPElementDefinition> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class SPFeature
    {
        internal SPFeature(SPFeatureDefinition definition, object parent) { Definition = definition; Parent = parent; }
        public SPFeatureDefinition Definition { get; }
        public object Parent { get; }
    }

    public class SPFeatureCollection : IEnumerable<SPFeature>
    {
        // Active features by parent: a site's live in its shared state (SPSite objects are handles),
        // others (SPWebService, SPWebApplication, SPWeb) with their parent object.
        static readonly ConditionalWeakTable<object, Dictionary<Guid, SPFeatureDefinition>> stores = new ConditionalWeakTable<object, Dictionary<Guid, SPFeatureDefinition>>();
        readonly object parent;
        readonly Dictionary<Guid, SPFeatureDefinition> active;

        internal SPFeatureCollection(object parent)
        {
            this.parent = parent;
            // Keyed by object, so features activated through one SPWeb object are not seen from
            // another SPWeb opened on the same web; SharePoint keeps them with the web itself.
            active = parent is SPSite site ? site.State.Features : stores.GetValue(parent, _ => new Dictionary<Guid, SPFeatureDefinition>());
        }

        SPFeatureScope Scope => parent is SPSite ? SPFeatureScope.Site : parent is SPWeb ? SPFeatureScope.Web
            : parent is SPWebApplication ? SPFeatureScope.WebApplication : SPFeatureScope.Farm;

        public SPFeature this[Guid featureId] => active.TryGetValue(featureId, out var definition) ? new SPFeature(definition, parent) : null;

        /// <summary>
        /// Activation dependencies are not checked, and only Module elements are provisioned, not
        /// fields, content types, list instances or custom actions as in SharePoint.
        /// </summary>
        public SPFeature Add(Guid featureId, bool force)
        {
            var definition = SPFarm.Local?.FeatureDefinitions[featureId]
                ?? throw new SPException("Feature '" + featureId + "' is not installed in this farm, and cannot be added to this scope.");
            if (definition.Scope != Scope)
                throw new InvalidOperationException("Feature '" + definition.DisplayName + "' is scoped at " + definition.Scope + " and cannot be activated at scope " + Scope + ".");
            bool wasActive = active.ContainsKey(featureId);
            if (wasActive && !force)
                throw new InvalidOperationException("Feature '" + definition.DisplayName + "' (ID: " + featureId + ") is already activated at this scope.");
            active[featureId] = definition;
            var feature = new SPFeature(definition, parent);
            try
            {
                Provision(definition);
                definition.CreateReceiver()?.FeatureActivated(new SPFeatureReceiverProperties(definition, feature));
            }
            catch
            {
                if (!wasActive) active.Remove(featureId);
                throw;
            }
            return feature;
        }

        public void Remove(Guid featureId) => Remove(featureId, false);

        public void Remove(Guid featureId, bool force)
        {
            if (!active.TryGetValue(featureId, out var definition))
            {
                if (force) return;
                throw new InvalidOperationException("Feature '" + featureId + "' is not activated at this scope.");
            }
            try
            {
                definition.CreateReceiver()?.FeatureDeactivating(new SPFeatureReceiverProperties(definition, new SPFeature(definition, parent)));
            }
            catch (Exception) when (force) { }
            active.Remove(featureId);
        }

        // Module/File elements: the feature folder's files go into the module's folder of the activating web.
        void Provision(SPFeatureDefinition definition)
        {
            var web = parent is SPSite site ? site.RootWeb : parent as SPWeb;
            if (web == null) return;
            foreach (var module in definition.GetElementDefinitions(CultureInfo.InvariantCulture).Where(e => e.ElementType == "Module"))
            {
                var m = (XmlElement)module.XmlDefinition;
                var folder = web.GetFolder(m.GetAttribute("Url"));
                foreach (var file in SPFeatureDefinition.Children(m, "File"))
                {
                    if (!folder.Exists)
                        throw new SPException("The folder '" + m.GetAttribute("Url") + "' of module '" + m.GetAttribute("Name") + "' does not exist in " + web.Url + ".");
                    // Only the Path and Url of each File are read; its Property children, which
                    // SharePoint applies to the new item, are not read.
                    string source = Path.Combine(definition.RootDirectory, SPFeatureDefinition.LocalPath(m.GetAttribute("Path")), SPFeatureDefinition.LocalPath(file.GetAttribute("Path")));
                    string url = (file.HasAttribute("Url") ? file.GetAttribute("Url") : file.GetAttribute("Path")).Replace('\\', '/');
                    folder.Files.Add(url, File.ReadAllBytes(source), new SPFileCollectionAddParameters { Overwrite = true });
                }
            }
        }

        public IEnumerator<SPFeature> GetEnumerator() => active.Values.ToList().Select(d => new SPFeature(d, parent)).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class SPFeatureQueryResultCollection : IEnumerable<SPFeature>
    {
        readonly List<SPFeature> items;
        internal SPFeatureQueryResultCollection(IEnumerable<SPFeature> features) { items = features.ToList(); }
        public IEnumerator<SPFeature> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// Only activation and deactivation exist here; SharePoint's FeatureInstalled,
    /// FeatureUninstalling and FeatureUpgrading callbacks are never raised.
    /// </summary>
    public abstract class SPFeatureReceiver
    {
        protected SPFeatureReceiver() { }
        public virtual void FeatureActivated(SPFeatureReceiverProperties properties) { }
        public virtual void FeatureDeactivating(SPFeatureReceiverProperties properties) { }
    }

    public class SPFeatureReceiverProperties
    {
        internal SPFeatureReceiverProperties(SPFeatureDefinition definition, SPFeature feature) { Definition = definition; Feature = feature; }
        public SPFeatureDefinition Definition { get; }
        public SPFeature Feature { get; }
    }
}
