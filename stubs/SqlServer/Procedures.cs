// Stand-in for SQL Server: the stored procedures that RenmeTo's C# calls, done in C# over the in-memory tables as
// their T-SQL in src/Properties/Sql (staging_procs.sql, warehouse_procs.sql) does, and the system procedures that
// Database calls; not Microsoft's code. Every answer is computed from what was stored.
using System;
using System.Collections.Generic;
using System.Linq;

namespace SqlServer
{
    public static class Procedures
    {
        // The reports' grouping columns (besides WebApplicationId and SiteId), by table.
        private static readonly Dictionary<string, string[]> reports = new Dictionary<string, string[]>
        {
            ["Clicks"] = new string[0], ["ClicksByBrowser"] = new[] { "Browser", "Version" }, ["ClicksByContent"] = new[] { "WebId", "Url" },
            ["ClicksByItem"] = new[] { "RibbonProviderId", "RibbonItemId", "RibbonItemLocale" }, ["ClicksByScope"] = new[] { "ScopeKey" },
            ["ClicksBySelector"] = new[] { "SelectorKey" }, ["ClicksBySource"] = new[] { "Source" }, ["ClicksByUser"] = new[] { "UserLogin" },
        };

        public static List<Result> Run(Db db, string name, Dictionary<string, object> p)
        {
            switch (name.ToLowerInvariant())
            {
                case "insertactivity":
                    Insert(db.Table("Activity"), p, "Url", "UserAgentString", "Source");
                    return new List<Result>();
                case "getactivities":
                    return Select(db.Table("Activity"), Oldest(db, p), "Id");
                case "deleteactivities":
                    var oldest = Oldest(db, p);
                    db.Table("Activity").Rows.RemoveAll(oldest.Contains);
                    return new List<Result>();
                case "getversioninfo":
                    return Select(db.Table("VersionInfo"), db.Table("VersionInfo").Rows.Take(1));
                case "getribbonproviders":
                    return Select(db.Table("RibbonProviders"), db.Table("RibbonProviders").Rows);
                case "getribbonitems":
                    return Select(db.Table("RibbonItems"), db.Table("RibbonItems").Rows);
                case "setribbonprovider":
                    return SetRibbonProvider(db.Table("RibbonProviders"), p);
                case "setribbonitem":
                    var items = db.Table("RibbonItems");
                    foreach (string text in new[] { "RibbonItemTitle", "RibbonItemGroup", "RibbonItemLink", "RibbonItemDescription", "RibbonItemViewer" })
                        p[text] = p[text] ?? "";
                    var item = Find(items, p, "RibbonProviderId", "RibbonItemId", "RibbonItemLocale");
                    if (item == null)
                        Insert(items, p);
                    else
                        Set(items, item, p);
                    return new List<Result>();
            }
            if (name.StartsWith("SetClicks", StringComparison.OrdinalIgnoreCase))
            {
                // The count is added to the row of the same key and UTC day, or a row is added.
                var table = db.Table(name.Substring(3));
                p["Date"] = ((DateTime)p["Date"]).Date;
                foreach (var column in table.Columns.Where(c => c.Type == "nvarchar" && p.ContainsKey(c.Name)))
                    p[column.Name] = p[column.Name] ?? "";
                var keys = table.Columns.Select(c => c.Name).Where(c => c != "ClickCount").ToArray();
                var row = Find(table, p, keys);
                if (row == null)
                    Insert(table, p);
                else
                    row[table.Index("ClickCount")] = (long)row[table.Index("ClickCount")] + (long)p["ClickCount"];
                return new List<Result>();
            }
            if (name.StartsWith("GetClicks", StringComparison.OrdinalIgnoreCase))
            {
                string report = name.Substring(3);
                int days = p.ContainsKey("Days") ? (int)p["Days"] : 0, months = p.ContainsKey("Months") ? (int)p["Months"] : 0;
                if (report.EndsWith("ByWeek"))
                    days = 7;
                else if (report.EndsWith("ByMonth"))
                    months = 1;
                if (!reports.ContainsKey(report))
                    report = report.Substring(0, report.LastIndexOf("By", StringComparison.Ordinal));
                return Report(db.Table(report), reports[report], p, days, months);
            }
            throw new SqlError(2812, $"Could not find stored procedure '{name}'.");
        }

        // GetActivities and DeleteActivities: the @count oldest rows by Id.
        private static List<object[]> Oldest(Db db, Dictionary<string, object> p)
        {
            var table = db.Table("Activity");
            return table.Rows.OrderBy(r => (long)r[table.Index("Id")]).Take((int)p["count"]).ToList();
        }

        private static List<Result> SetRibbonProvider(Table table, Dictionary<string, object> p)
        {
            // Without an id the provider is looked up by its list or added; the saved row is returned.
            var row = p["RibbonProviderId"] == null ? Find(table, p, "ListId", "WebId", "SiteId", "WebApplicationId")
                : table.Rows.FirstOrDefault(r => Equals(r[table.Index("RibbonProviderId")], p["RibbonProviderId"]));
            if (row == null && p["RibbonProviderId"] == null)
                row = Insert(table, p);
            else if (row != null)
                Set(table, row, p, "RibbonProviderId");
            return Select(table, row == null ? new object[0][] : new[] { row });
        }

        private static object[] Find(Table table, Dictionary<string, object> p, params string[] keys) =>
            table.Rows.FirstOrDefault(r => keys.All(k => Equals(r[table.Index(k)], Engine.Convert(p[k], table.Columns[table.Index(k)].Type))));

        // A new row from the parameters of the same names (the named ones ISNULL'd to ''); the identity is the next one.
        internal static object[] Insert(Table table, Dictionary<string, object> p, params string[] orEmpty)
        {
            var row = new object[table.Columns.Count];
            Set(table, row, p);
            foreach (string column in orEmpty)
                row[table.Index(column)] = row[table.Index(column)] ?? "";
            // The identity always counts up from 1 by 1, because the table keeps no seed or
            // increment from IDENTITY(seed, increment).
            int identity = table.Columns.FindIndex(c => c.Identity);
            if (identity >= 0)
                row[identity] = Engine.Convert(table.NextIdentity++, table.Columns[identity].Type);
            table.Rows.Add(row);
            return row;
        }

        private static void Set(Table table, object[] row, Dictionary<string, object> p, params string[] except)
        {
            for (int i = 0; i < table.Columns.Count; i++)
            {
                if (!table.Columns[i].Identity && p.ContainsKey(table.Columns[i].Name) && !except.Contains(table.Columns[i].Name))
                    row[i] = Engine.Convert(p[table.Columns[i].Name], table.Columns[i].Type);
            }
        }

        private static List<Result> Select(Table table, IEnumerable<object[]> rows, params string[] except)
        {
            var columns = table.Columns.Select((c, i) => Tuple.Create(c, i)).Where(c => !except.Contains(c.Item1.Name)).ToList();
            return new List<Result> { new Result { Columns = columns.Select(c => c.Item1).ToList(), Rows = rows.Select(r => columns.Select(c => r[c.Item2]).ToArray()).ToList() } };
        }

        // dbo.ReportBuckets: buckets from @StartDate by @Days and @Months (both 0: one bucket) while the start is not after
        // @EndDate, the last ending one day after @EndDate; a click row counts in the bucket that holds the middle of its day.
        private static List<Result> Report(Table table, string[] keys, Dictionary<string, object> p, int days, int months)
        {
            DateTime start = (DateTime)p["StartDate"], end = (DateTime)p["EndDate"], stop = end.AddDays(1);
            var buckets = new List<Tuple<DateTime, DateTime, DateTime>>();
            while (start <= end)
            {
                var next = days == 0 && months == 0 ? stop : start.AddDays(days).AddMonths(months);
                buckets.Add(Tuple.Create(start, start.AddHours(-12), (next < stop ? next : stop).AddHours(-12)));
                start = next;
            }
            Func<object[], string, object> cell = (row, column) => row[table.Index(column)];
            var filters = new[] { "WebApplicationId", "SiteId", "RibbonItemLocale", "UserLogin" }.Where(f => p.ContainsKey(f) && p[f] != null);
            var columns = new[] { "WebApplicationId", "SiteId" }.Concat(keys).ToList();
            var rows = from bucket in buckets
                       from row in table.Rows
                       let date = (DateTime)cell(row, "Date")
                       where date >= bucket.Item2 && date < bucket.Item3 && filters.All(f => Equals(cell(row, f), p[f]))
                       group row by new { Key = string.Join("|", columns.Select(c => cell(row, c))), Bucket = bucket.Item1 } into g
                       select columns.Select(c => cell(g.First(), c)).Concat(new object[] { g.Key.Bucket, g.Sum(r => (long)cell(r, "ClickCount")) }).ToArray();
            var result = new Result { Columns = columns.Select(c => table.Columns[table.Index(c)]).Concat(new[] { new Column { Name = "Date", Type = "datetime" }, new Column { Name = "ClickCount", Type = "bigint" } }).ToList() };
            result.Rows.AddRange(rows);
            return new List<Result> { result };
        }
    }
}
