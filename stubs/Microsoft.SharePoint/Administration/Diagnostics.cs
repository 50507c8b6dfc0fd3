// Stand-in for SharePoint's diagnostics (ULS) service base (Microsoft.SharePoint.Administration, called
// members only); not Microsoft's code. Traces go to System.Diagnostics.Trace.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Microsoft.SharePoint.Administration
{
    public enum TraceSeverity { None = 0, Unexpected = 1, Monitorable = 15, High = 20, Medium = 50, Verbose = 100, VerboseEx = 200 }

    public enum EventSeverity { None = 0, ErrorCritical = 1, Error = 10, Warning = 50, Information = 80, Verbose = 100 }

    public class SPDiagnosticsCategory
    {
        public SPDiagnosticsCategory(string name, TraceSeverity traceSeverity, EventSeverity eventSeverity)
        {
            Name = name;
            TraceSeverity = traceSeverity;
            EventSeverity = eventSeverity;
        }

        public string Name { get; }
        public TraceSeverity TraceSeverity { get; }
        public EventSeverity EventSeverity { get; }
    }

    public class SPDiagnosticsCategoryCollection
    {
        readonly List<SPDiagnosticsCategory> items;
        internal SPDiagnosticsCategoryCollection(IEnumerable<SPDiagnosticsCategory> items) { this.items = items.ToList(); }
        public SPDiagnosticsCategory this[string name] => items.FirstOrDefault(c => c.Name == name);
    }

    public class SPDiagnosticsArea
    {
        public SPDiagnosticsArea(string name, IEnumerable<SPDiagnosticsCategory> categories)
        {
            Name = name;
            Categories = new SPDiagnosticsCategoryCollection(categories);
        }

        public string Name { get; }
        public SPDiagnosticsCategoryCollection Categories { get; }
    }

    public class SPDiagnosticsAreaCollection
    {
        readonly List<SPDiagnosticsArea> items;
        internal SPDiagnosticsAreaCollection(IEnumerable<SPDiagnosticsArea> items) { this.items = items.ToList(); }
        public SPDiagnosticsArea this[string name] => items.FirstOrDefault(a => a.Name == name);
    }

    public abstract class SPDiagnosticsServiceBase : SPService
    {
        SPDiagnosticsAreaCollection areas;

        protected SPDiagnosticsServiceBase() { }
        protected SPDiagnosticsServiceBase(string name, SPFarm farm) : base(name, farm) { }

        /// <summary>
        /// An instance of T: the one registered in the local farm, else a new unregistered one (traces need no
        /// registration; registering only makes the service known to the farm).
        /// </summary>
        protected static T GetLocal<T>() where T : SPDiagnosticsServiceBase, new() => SPFarm.Local?.Services.GetValue<T>() ?? new T();

        protected abstract IEnumerable<SPDiagnosticsArea> ProvideAreas();

        public SPDiagnosticsAreaCollection Areas => areas ?? (areas = new SPDiagnosticsAreaCollection(ProvideAreas()));

        /// <summary>
        /// The id is ignored and nothing is filtered: every call is written whatever the category's
        /// TraceSeverity. SharePoint instead records the id as the trace's tag in the ULS log and
        /// drops traces less severe than the level set for the category.
        /// </summary>
        public void WriteTrace(uint id, SPDiagnosticsCategory category, TraceSeverity severity, string output, params object[] data)
        {
            string text = data != null && data.Length > 0 ? string.Format(output, data) : output;
            Trace.WriteLine($"{DateTime.Now:s} {Name} {category?.Name} {severity}: {text}");
        }
    }
}
