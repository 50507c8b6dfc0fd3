// Stand-in for SharePoint's timer jobs (Microsoft.SharePoint.Administration, called members only); not
// Microsoft's code. There is no timer service process: jobs run when the host calls RunNow().
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Microsoft.SharePoint.Administration
{
    public enum SPJobLockType { None = 0, ContentDatabase = 1, Job = 2 }

    public class SPTimerService : SPService
    {
        public SPTimerService() { Name = "SPTimerV4"; }
    }

    public class SPJobDefinition : SPPersistedObject
    {
        public SPJobDefinition() { }

        public SPJobDefinition(string name, SPService service, SPServer server, SPJobLockType lockType) : base(name, service)
        {
            Server = server;
            LockType = lockType;
        }

        public string Title { get; set; }
        public SPSchedule Schedule { get; set; }
        public SPServer Server { get; private set; }
        public SPJobLockType LockType { get; private set; }
        public SPService Service => (SPService)Parent;

        public virtual void Execute(Guid targetInstanceId) { }

        // Saving a job registers it with its service, replacing a job of the same name.
        public override void Update()
        {
            var jobs = Service.JobDefinitions.items;
            jobs.RemoveAll(j => j.Name == Name && j != this);
            if (!jobs.Contains(this)) jobs.Add(this);
        }

        public override void Delete() { Service.JobDefinitions.items.Remove(this); }

        /// <summary>Runs the job now, in this process (what the timer service would do at its next schedule).</summary>
        public void RunNow() { Execute(Guid.Empty); }
    }

    public class SPJobDefinitionCollection : IEnumerable<SPJobDefinition>
    {
        internal readonly List<SPJobDefinition> items = new List<SPJobDefinition>();
        public T GetValue<T>(string name) where T : SPJobDefinition => items.OfType<T>().FirstOrDefault(j => j.Name == name);
        public IEnumerator<SPJobDefinition> GetEnumerator() => items.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class SPSchedule
    {
        readonly string text;
        SPSchedule(string text) { this.text = text; }

        // The recurrence grammar of SharePoint's schedules; only the daily form is used here.
        public static SPSchedule FromString(string s)
        {
            var m = Regex.Match(s ?? "", @"^\s*daily\s+(at|between)\s+(\d{1,2}):(\d{2})(:(\d{2}))?", RegexOptions.IgnoreCase);
            if (!m.Success || int.Parse(m.Groups[2].Value) > 23 || int.Parse(m.Groups[3].Value) > 59)
            {
                throw new FormatException("Unrecognized schedule: " + s);
            }
            return new SPSchedule(s.Trim());
        }

        public override string ToString() => text;
    }
}
