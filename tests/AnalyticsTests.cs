/*
 * Runs the analytics feature end to end on a `Farm` harness, with a `TdsListener` acting as the
 * SQL server. `Team_` makes the farm and its team site. `Provision` and `Provisioned` post the
 * central administration databases form so that both databases are created on the listener.
 * `Clicked` then posts clicks to the service's `AddActivity` endpoint, and
 * `RunTheJobWithAClickOfTheDayBefore` adds a click from the previous day and runs the timer job
 * that moves staged rows into the warehouse. `Call` invokes the databases' stored procedures
 * directly, to read what the product wrote or to insert rows as it would. The licence must be set
 * before the admin form is fetched, and provisioning must come before any click that is meant to
 * be staged; two tests reach private methods through reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Specialized;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.SharePoint;
using RenmeTo.Example;
using SqlServer;
using Xunit;
using ZentaRel.RenmeTo.Data;
using ZentaRel.RenmeTo.Data.ActivityData;
using ZentaRel.RenmeTo.Services;
using ZentaRel.RenmeTo.Utilities;
using RibbonItem = ZentaRel.RenmeTo.Data.ActivityData.RibbonItem;

namespace ZentaRel.RenmeTo.Tests
{
    /// <summary>Analytics (jobs J29, J32, J34-J38): the pages, the service and the timer job, over the SQL Server stand-in.</summary>
    public class AnalyticsTests
    {
        /// <summary>
        /// `Service` ends in a slash because endpoint names such as `AddActivity` are appended to
        /// it directly.
        /// </summary>
        private const string Team = "http://localhost:8080/sites/team", Service = Team + "/_vti_bin/ZentaRel.RenmeTo/Analytics.svc/", Help = "http://localhost:8080/sites/help";
        private const string Admin = "http://localhost:2016/_admin/ZentaRel.RenmeTo/ManageAnalyticsDatabase.aspx";
        /// <summary>
        /// The JSON object is deliberately left unclosed: callers append further members (`Scope`,
        /// provider ids) and then the closing brace. `Clicked` rewrites the last four characters of
        /// `UniqueId` per item.
        /// </summary>
        private const string Click = "{\"UserAgent\":\"curl\",\"Url\":\"http://localhost:8080/sites/team/default.aspx?a=1\",\"UniqueId\":\"8d7c0a52-5b1e-4f0e-9a51-2c3f4e5a6b01\",\"Locale\":1033,\"Selector\":\"\",\"Source\":\"Ribbon\"";

        /// <summary>
        /// Each caller gets a new farm with the team site already created; a failed command fails
        /// the test and shows the harness's error output.
        /// </summary>
        private static Farm Team_()
        {
            var farm = new Farm(true);
            Assert.True(farm.Run($"New-SPSite -Url {Team}"), farm.Err.ToString());
            return farm;
        }

        /// <summary>
        /// `Regex.Escape` makes dots, parentheses and quotes in `part` match literally; the count
        /// is of non-overlapping matches.
        /// </summary>
        private static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;

        /// <summary>Behind the licence, the databases page provisions both databases on the server given (SQL authentication).</summary>
        private static WebHost.Answer Provision(Farm farm, string server)
        {
            // Without a licence the admin page renders a licence message instead of the form, so
            // the licence is set before the page is fetched.
            farm.License(LicenseType.EnterpriseTrial);
            // Removes the checked attribute from the `UseWindowsAuthentication` input (`$1` keeps
            // everything before it), so the postback uses SQL authentication with the login and
            // password filled in below.
            string page = Regex.Replace(farm.Get(Admin).Text, "(UseWindowsAuthentication\"[^>]*) checked=\"checked\"", "$1");
            // Three fields (server, user name, password) for each of the two sections, six in all,
            // with `OkButton` appended as the pressed button; an empty `server` makes the page
            // refuse the form.
            var fields = new[] { "Staging", "Warehouse" }.SelectMany(d => new[] { $"dbSection_{d}$DatabaseServer={server}",
                $"dbSection_{d}$DatabaseUserName={Program.SqlLogin}", $"dbSection_{d}$DatabasePassword={Program.SqlPassword}" });
            // On success the answer is a redirect; on refusal it is the page again with status 200
            // and the error text.
            return farm.PostBack(Admin, page, fields.Concat(new[] { "OkButton=OK" }).ToArray());
        }

        /// <summary>Both databases provisioned through the databases page on a new SQL Server stand-in (as the start's --sql-port serves it).</summary>
        internal static TdsListener Provisioned(Farm farm)
        {
            // Port 0 lets the listener pick a free port, read back through `sql.Port`.
            var sql = new TdsListener(0, Program.SqlLogin, Program.SqlPassword);
            // The server is written as "host,port", the SqlClient form; success is the redirect to
            // general application settings.
            Assert.Equal("/generalapplicationsettings.aspx", Provision(farm, "127.0.0.1," + sql.Port).Headers["Location"]);
            return sql;
        }

        /// <summary>The team site and a provider site with the example's items, provisioned databases, and clicks posted as the help
        /// tab's script posts them: Welcome video twice, Page layout once.</summary>
        private static (Farm, TdsListener) Clicked()
        {
            var farm = Team_();
            // `Get-SPWeb` runs last so that its SiteId, WebId and list Id lines are in `farm.Out`
            // for the `id` lookups below.
            Assert.True(farm.Run($"New-SPSite -Url {Help}", $"Set-RenmeToHelpProviderSite -Identity {Help}",
                $"Import-RenmeToHelpItems -HelpProviderSite {Help} -InputFile {System.IO.Path.Combine(Farm.Hive, "../example/content/WebHelpItems.xml")}", $"Get-SPWeb {Help}"), farm.Err.ToString());
            // The databases are provisioned before any click is posted, so the clicks are written
            // to the staging database rather than dropped.
            var sql = Provisioned(farm);
            // Finds the first 36-character GUID that follows "name :" in the farm's output; `name`
            // is a regex, which lets the list lookup span the list title and its Id label.
            Func<string, string> id = name => Regex.Match(farm.Out.ToString(), name + "\\s*:\\s*([0-9a-f-]{36})").Groups[1].Value;
            // The fragment ends with the `RibbonProviderItemId` key, so the item number and the
            // closing brace can be appended after it.
            string provider = $",\"Scope\":\";WebPage;\",\"RibbonProviderSiteId\":\"{id("SiteId")}\",\"RibbonProviderWebId\":\"{id("WebId")}\",\"RibbonProviderListId\":\"{id("RenmeTo Help Items\\s*Id")}\",\"RibbonProviderItemId\":";
            // Items 1, 1, 2 give two clicks on the first item and one on the second. The
            // `UniqueId` suffix becomes 6b01, 6b01, 6b02, so the repeated clicks share one id.
            foreach (int item in new[] { 1, 1, 2 })
                Assert.Equal(200, farm.Post(Service + "AddActivity", Click.Replace("6b01", "6b0" + item) + provider + item + "}").Status);
            return (farm, sql);
        }

        /// <summary>Adds a click of the day before (the oldest staged one again, as the help tab's script posted it then) and runs
        /// the analytics job behind the licence.</summary>
        internal static void RunTheJobWithAClickOfTheDayBefore(Farm farm, TdsListener sql)
        {
            // Asks for one staged row and gets it back as a dictionary of column name to value.
            var click = Call(sql, "SharePoint_RenmeTo_Staging", "GetActivities", "@count", 1).Single();
            // Midnight UTC today minus 12 hours is noon of the previous day, so the copy falls
            // into the day-before bucket of the reports.
            click["DateTime"] = DateTime.UtcNow.Date.AddHours(-12);
            // Flattens the row into alternating "@column" and value arguments, which relies on the
            // column names matching `InsertActivity`'s parameter names.
            Call(sql, "SharePoint_RenmeTo_Staging", "InsertActivity", click.SelectMany(c => new[] { "@" + c.Key, c.Value }).ToArray());
            Assert.True(farm.RunInRequest("Start-SPTimerJob -Identity job-renmeto-analytics"), farm.Err.ToString());
        }

        /// <summary>A procedure of a database on the stand-in, called as the product calls it (parameters: name, value...): its rows.</summary>
        private static List<Dictionary<string, object>> Call(TdsListener sql, string database, string procedure, params object[] parameters)
        {
            // The database is chosen through Initial Catalog, and the listener's port is given in
            // the "host,port" form.
            using (var connection = new SqlConnection($"Data Source=127.0.0.1,{sql.Port};Initial Catalog={database};User ID={Program.SqlLogin};Password={Program.SqlPassword}"))
            using (var command = new SqlCommand(procedure, connection) { CommandType = CommandType.StoredProcedure })
            {
                // Parameters come in name/value pairs, so an odd count fails on the missing value
                // at `i + 1`.
                for (int i = 0; i < parameters.Length; i += 2)
                    command.Parameters.AddWithValue((string)parameters[i], parameters[i + 1]);
                connection.Open();
                var rows = new List<Dictionary<string, object>>();
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                        rows.Add(Enumerable.Range(0, reader.FieldCount).ToDictionary(reader.GetName, reader.GetValue));
                return rows;
            }
        }

        [Fact]
        public void DatabasesPageProvisionsBothDatabasesOnTheServer()
        {
            var farm = Team_();
            // An empty server name must be refused on the page itself, before any connection
            // attempt.
            var answer = Provision(farm, "");
            Assert.Equal(200, answer.Status); // refused on the page
            Assert.Contains("A database server name is required.", answer.Text);
            var sql = Provisioned(farm);
            // The two databases carry different schema versions, read through each database's own
            // `GetVersionInfo`.
            Assert.Equal("1.1.0.0", Call(sql, "SharePoint_RenmeTo_Staging", "GetVersionInfo").Single()["Version"]);
            Assert.Equal("1.2.0.0", Call(sql, "SharePoint_RenmeTo_Warehouse", "GetVersionInfo").Single()["Version"]);
            // Saved again, the existing databases are ensured, as they were.
            Assert.Equal("/generalapplicationsettings.aspx", Provision(farm, "127.0.0.1," + sql.Port).Headers["Location"]);
            // The second save must leave the warehouse at its existing version.
            Assert.Equal("1.2.0.0", Call(sql, "SharePoint_RenmeTo_Warehouse", "GetVersionInfo").Single()["Version"]);
        }

        [Fact]
        public void ClicksLandInStagingAndTheJobMovesThemIntoTheWarehouse()
        {
            var (farm, sql) = Clicked();
            // Asking for 10 rows returns all of them, which shows that exactly three clicks were
            // staged.
            Assert.Equal(3, Call(sql, "SharePoint_RenmeTo_Staging", "GetActivities", "@count", 10).Count);
            Assert.True(farm.RunInRequest("Start-SPTimerJob -Identity job-renmeto-analytics"), farm.Err.ToString()); // the job behind the licence
            // The job empties staging once the rows have been moved.
            Assert.Empty(Call(sql, "SharePoint_RenmeTo_Staging", "GetActivities", "@count", 10));
            // Three clicks on two items give two warehouse items, in the order the procedure
            // returns them.
            Assert.Equal(new[] { "Welcome video", "Page layout" }, Call(sql, "SharePoint_RenmeTo_Warehouse", "GetRibbonItems").Select(r => r["RibbonItemTitle"]));
        }

        [Fact]
        public void DashboardSaysWhyItShowsNoReports()
        {
            var farm = Team_();
            string url = Team + "/_layouts/15/ZentaRel.RenmeTo/Analytics.aspx";
            // The messages change with the licence: none, then Standard, then an enterprise trial,
            // which shows the page but no reports while no warehouse is set.
            Assert.Contains("RenmeTo does not have a valid license.", farm.Get(url).Text);
            farm.License(LicenseType.Standard);
            Assert.Contains("Analytics requires the RenmeTo Enterprise edition.", farm.Get(url).Text);
            farm.License(LicenseType.EnterpriseTrial);
            string page = farm.Get(url).Text;
            Assert.Contains("<h1>View Analytics Report</h1>", page);
            Assert.Contains("The RenmeTo analytics warehouse database is not set up", page);
            // Without a warehouse the report script is not emitted, so the page makes no report
            // calls.
            Assert.DoesNotContain("Analytics.js", page);
        }

        [Fact]
        public void DatabasesPageTurnsAnalyticsOffAndRefusesAServerThatDoesNotAnswer()
        {
            var farm = Team_();
            Assert.Contains("RenmeTo does not have a valid license.", farm.Get(Admin).Text);
            farm.License(LicenseType.EnterpriseTrial);
            string page = farm.Get(Admin).Text;
            Assert.Contains("<h3>Staging database</h3>", page);
            Assert.Contains("value=\"SharePoint_RenmeTo_Warehouse\"", page);
            // Nothing listens on port 1, so the connection check fails; the form is re-rendered
            // with status 200 instead of redirecting.
            var answer = farm.PostBack(Admin, page, "dbSection_Staging$DatabaseServer=127.0.0.1,1", "dbSection_Warehouse$DatabaseServer=127.0.0.1,1", "OkButton=OK");
            Assert.Equal(200, answer.Status); // refused on the page
            Assert.Contains("Cannot connect to database server &quot;127.0.0.1,1&quot;", answer.Text);
            // Unticking the box hides the databases: they are not validated, and the switch alone is saved.
            answer = farm.PostBack(Admin, page.Replace(" checked=\"checked\"", ""), "dbSection_Staging$DatabaseServer=127.0.0.1,1", "OkButton=OK");
            Assert.Equal("/generalapplicationsettings.aspx", answer.Headers["Location"]);
            Assert.True(farm.Run("Get-SPFarm"));
            // Farm properties show the switch saved as False and no connection string stored.
            Assert.Contains("RenmeTo::AnalyticsEnabled = False", farm.Out.ToString());
            Assert.DoesNotContain("DatabaseConnectionString", farm.Out.ToString());
            Assert.DoesNotContain(" checked=\"checked\"", farm.Get(Admin).Text);
            // The click lacks `Scope`, which would log an error if analytics were on; the
            // assertion below shows nothing was logged.
            farm.Post(Service + "AddActivity", Click + "}"); // no scope: read only when analytics is on
            Assert.DoesNotContain("Unable to log analytics activity.", farm.Log);
        }

        [Fact]
        public void AddActivityStopsBelowEnterpriseAndReadsItsInputAbove()
        {
            var farm = Team_();
            // Below the Enterprise licence the service returns 200 without reading the click, so
            // the missing `Scope` logs nothing.
            Assert.Equal(200, farm.Post(Service + "AddActivity", Click + "}").Status);
            Assert.DoesNotContain("Unable to log analytics activity.", farm.Log);
            farm.License(LicenseType.EnterpriseTrial);
            Assert.Equal(200, farm.Post(Service + "AddActivity", Click + "}").Status);
            // Above it, the click without `Scope` is read and fails with a null reference, which
            // is logged while the status stays 200.
            Assert.Contains("Unable to log analytics activity.\r\nObject reference not set to an instance of an object", farm.Log);
            // A whole click reaches the staging database's step, which ends quietly while none is set.
            Assert.Equal(200, farm.Post(Service + "AddActivity", Click + ",\"Scope\":\";WebPage;\"}").Status);
            // The count stays at one: the complete click adds no new error.
            Assert.Equal(1, Count(farm.Log, "Unable to log analytics activity."));
            Assert.DoesNotContain("Unable to write RenmeTo activity!", farm.Log);
        }

        [Fact]
        public void ReportsAndDashboardShowTheClicksByDayAndItem()
        {
            var (farm, sql) = Clicked();
            RunTheJobWithAClickOfTheDayBefore(farm, sql);
            var today = DateTime.UtcNow.Date;
            // The range runs from midnight yesterday to midnight today; empty GUIDs are sent for
            // the web application and site ids, and locale 0 is sent.
            string range = $"?startDate={today.AddDays(-1):yyyy-MM-dd}T00:00:00.000Z&endDate={today:yyyy-MM-dd}T00:00:00.000Z&webApplicationId={Guid.Empty}&siteId={Guid.Empty}&locale=0";
            string series = farm.Get(Service + "GetAllClicks" + range + "&rangeGroupType=Day").Text;
            // Milliseconds since the Unix epoch, the number inside the JSON `\/Date(...)\/` form
            // that the service returns.
            Func<DateTime, long> ms = day => (long)(day - new DateTime(1970, 1, 1)).TotalMilliseconds;
            // Each match takes one series object's count and date and requires the team site's URL
            // (with escaped slashes) later in that object. The expected values are 1 click
            // yesterday (the copied click) and 3 today.
            Assert.Equal(new[] { $"1 {ms(today.AddDays(-1))}", $"3 {ms(today)}" }, Regex.Matches(series, "\"ClickCount\":(\\d+),\"Date\":\"\\\\/Date\\((\\d+)\\)[^}]*sites\\\\/team\"").Cast<Match>().Select(m => m.Groups[1] + " " + m.Groups[2]));
            // Only two buckets are expected: the end day appears once even though both the data
            // and the range end reach it.
            Assert.Equal(2, Count(series, "\"ClickCount\"")); // the end day's bucket once
            string ranking = farm.Get(Service + "GetClicksByItem" + range + "&pageSize=10&pageNumber=1&sortField=title&ascending=true").Text;
            // Sorted by title ascending. Page layout has 1 of the 4 clicks, which is 25; Welcome
            // video has 2 posted plus the copied oldest click, 3 of 4, which is 75.
            Assert.Equal(new[] { "1 Page layout 25", "3 Welcome video 75" }, Regex.Matches(ranking, "\"ClickCount\":(\\d+).*?\"RibbonItemTitle\":\"([^\"]+)\".*?\"Percentage\":(\\d+)").Cast<Match>().Select(m => $"{m.Groups[1]} {m.Groups[2]} {m.Groups[3]}"));
            Assert.Contains("\"TotalClicks\":4,\"TotalItems\":2", ranking);
            string dashboard = farm.Get(Team + "/_layouts/15/ZentaRel.RenmeTo/Analytics.aspx", new NameValueCollection { ["Accept-Language"] = "en-US" }).Text;
            Assert.Contains("Analytics.js", dashboard);
            Assert.DoesNotContain("The RenmeTo analytics warehouse database is not set up", dashboard);
            // Without a language, or with one that is no culture, the dates follow the web's locale.
            Assert.Contains("var _renmeToUserLCID = 1033;", farm.Get(Team + "/_layouts/15/ZentaRel.RenmeTo/Analytics.aspx").Text);
            Assert.Contains("var _renmeToUserLCID = 1033;", farm.Get(Team + "/_layouts/15/ZentaRel.RenmeTo/Analytics.aspx", new NameValueCollection { ["Accept-Language"] = "tlh" }).Text);
        }

        [Fact]
        public void JobSchedulerUrlLeadsToTheJobInCentralAdministrationAndMakesAMissingJob()
        {
            var farm = Team_();
            // Disabling the central administration feature removes the timer job, which the next
            // assertion confirms.
            Assert.True(farm.Run("Disable-SPFeature -Identity ZentaRel.RenmeTo.CentralAdmin", "Get-SPTimerJob"));
            Assert.DoesNotContain("job-renmeto-analytics", farm.Out.ToString());
            // The answer is a JSON string with escaped slashes pointing to `jobedit.aspx` for the
            // job's id; asking for it also recreates the missing job.
            Assert.Matches("^\"http:\\\\/\\\\/localhost:2016\\\\/_admin\\\\/jobedit.aspx\\?JobId=[0-9a-f-]{36}&Source=%2fgeneralapplicationsettings.aspx\"$",
                farm.Get(Service + "GetJobSchedulerUrl").Text);
            Assert.True(farm.Run("Get-SPTimerJob"));
            // Carriage returns are removed so that the multi-line expectation matches regardless
            // of line endings.
            Assert.Contains("job-renmeto-analytics\nTitle    : RenmeTo Analytics Data Job\nSchedule : daily at 03:00:00", farm.Out.ToString().Replace("\r", ""));
        }

        [Fact]
        public void ClicksByItemSortByLocaleDescending()
        {
            var (farm, sql) = Clicked();
            var click = Call(sql, "SharePoint_RenmeTo_Staging", "GetActivities", "@count", 1).Single();
            // Locale 1031 turns the copies into a separate ribbon item row in a second locale.
            click["RibbonItemLocale"] = 1031;
            // Three copies give the 1031 row the most clicks, so a sort by clicks would put it
            // first; sorting by locale must not.
            for (int i = 0; i < 3; i++) // the Welcome video in German, clicked most
                Call(sql, "SharePoint_RenmeTo_Staging", "InsertActivity", click.SelectMany(c => new[] { "@" + c.Key, c.Value }).ToArray());
            Assert.True(farm.RunInRequest("Start-SPTimerJob -Identity job-renmeto-analytics"), farm.Err.ToString());
            var today = DateTime.UtcNow.Date;
            string ranking = farm.Get(Service + $"GetClicksByItem?startDate={today.AddDays(-1):yyyy-MM-dd}T00:00:00.000Z&endDate={today:yyyy-MM-dd}T00:00:00.000Z&webApplicationId={Guid.Empty}&siteId={Guid.Empty}&locale=0&pageSize=10&pageNumber=1&sortField=locale&ascending=false").Text;
            // Sorted by locale descending, the two 1033 items come first and the 1031 item comes
            // last.
            Assert.Equal(new[] { "1033", "1033", "1031" }, Regex.Matches(ranking, "\"RibbonItemLocale\":(\\d+),\"RibbonItemTitle\"").Cast<Match>().Select(m => m.Groups[1].Value));
        }

        [Fact]
        public void ReportsWithoutAWarehouseAnswerAJsonFault()
        {
            var farm = Team_();
            string range = "?startDate=2024-01-01T23:00:00.000Z&endDate=2024-01-31T23:00:00.000Z&webApplicationId=00000000-0000-0000-0000-000000000000&siteId=00000000-0000-0000-0000-000000000000&locale=0";
            // Both reports are tried, one grouped by week and one paged by item.
            foreach (string report in new[] { "GetClicksByScope" + range + "&rangeGroupType=Week", "GetClicksByItem" + range + "&pageSize=10&pageNumber=1&sortField=title&ascending=true" })
            {
                var answer = farm.Get(Service + report);
                // With no warehouse provisioned, each report answers 500 with a JSON body carrying
                // `ErrorMessage`.
                Assert.Equal(500, answer.Status);
                Assert.Contains("\"ErrorMessage\":\"An error occurred opening the warehouse database.\"", answer.Text);
            }
        }

        [Fact]
        public void EmptyBucketsAreFilledFromTheStartByDayWeekOrMonth()
        {
            // Reaches the private generic instance method `AddEmptyEntries` and closes it over
            // `Clicks`.
            var fill = typeof(AnalyticsService).GetMethod("AddEmptyEntries", BindingFlags.NonPublic | BindingFlags.Instance).MakeGenericMethod(typeof(Clicks));
            Func<DateTime, DateTime, AnalyticsManagement.RangeGroupType, string> buckets = (start, end, type) =>
            {
                // Seeds one existing bucket of 5 clicks seven days after the start; the call adds
                // zero buckets around it in place, and the result is sorted and printed as
                // "MM-dd=count".
                var clicks = new List<Clicks> { new Clicks { Date = start.AddDays(7), ClickCount = 5 } };
                fill.Invoke(new AnalyticsService(), new object[] { clicks, start, end, type });
                return string.Join(" ", clicks.OrderBy(c => c.Date).Select(c => c.Date.ToString("MM-dd") + "=" + c.ClickCount));
            };
            // The start is at 23:00 UTC, late in the day, so the day of each bucket is the start's
            // UTC day.
            var jan1 = new DateTime(2024, 1, 1, 23, 0, 0, DateTimeKind.Utc);
            // By day, from the start to just under eight days later, gives nine daily buckets: the
            // end's day has its own bucket and the seeded one holds the 5.
            Assert.Equal("01-01=0 01-02=0 01-03=0 01-04=0 01-05=0 01-06=0 01-07=0 01-08=5 01-09=0", buckets(jan1, jan1.AddDays(8).AddHours(-1), AnalyticsManagement.RangeGroupType.Day));
            // By week, buckets fall every seven days from the start, and a final bucket is placed
            // at the end even though it is only six days past the last one.
            Assert.Equal("01-01=0 01-08=5 01-15=0 01-21=0", buckets(jan1, jan1.AddDays(20), AnalyticsManagement.RangeGroupType.Week));
            var jan31 = jan1.AddDays(30);
            // By month from a start on the 31st, the month steps clamp to the 29th of the shorter
            // month and stay on the 29th, while the end on the 31st gets its own bucket.
            Assert.Equal("01-31=0 02-07=5 02-29=0 03-29=0 03-31=0", buckets(jan31, jan31.AddMonths(2), AnalyticsManagement.RangeGroupType.Month));
        }

        [Fact]
        public void StagingRowsBecomeTheClickSetsOfTheirProviderAndItem()
        {
            // A new farm with no site, used here only for the help provider site and its imported
            // items.
            var farm = new Farm();
            string help = "http://localhost:8080/sites/help";
            Assert.True(farm.Run($"New-SPSite -Url {help}", $"Set-RenmeToHelpProviderSite -Identity {help}",
                $"Import-RenmeToHelpItems -HelpProviderSite {help} -InputFile {System.IO.Path.Combine(Farm.Hive, "../example/content/WebHelpItems.xml")}"), farm.Err.ToString());
            // Behind the licence the job starts at the warehouse, which is not set.
            Assert.Equal("An error occurred opening the warehouse database.", Assert.Throws<Exception>(() => AnalyticsManagement.ProcessActivities()).Message);

            var site = new SPSite(help);
            var list = site.RootWeb.Lists["RenmeTo Help Items"];
            // The imported item that the rows below point to.
            var video = list.Items.Cast<SPListItem>().First(i => i.Title == "Welcome video");
            var day = new DateTime(2024, 3, 4, 9, 0, 0, DateTimeKind.Utc);
            // Rows from the curl agent get a null `ScopeKey`, and every row's `Source` is its user
            // agent, so the agents also separate the sources.
            Func<int, DateTime, string, ActivityData> row = (item, at, agent) => new ActivityData
            {
                WebApplicationId = site.WebApplication.Id, SiteId = site.ID, WebId = site.RootWeb.ID, Url = help + "/default.aspx", UserLogin = "i:0#.w|example\\ann",
                DateTime = at, UserAgentString = agent, RibbonItemId = Guid.NewGuid(), RibbonItemLocale = 1033, ScopeKey = agent == "curl/8.0" ? null : "WebPage", Source = agent,
                RibbonProviderWebApplicationId = site.WebApplication.Id, RibbonProviderSiteId = site.ID, RibbonProviderWebId = site.RootWeb.ID, RibbonProviderListId = list.ID, RibbonProviderItemId = item,
            };
            // Two rows for the video (one from a browser, one from curl five hours later) and a
            // curl row for item 999, which is not in the list.
            var rows = new List<ActivityData> { row(video.ID, day, "Mozilla/4.0 (compatible; MSIE 8.0; Windows NT 6.1)"), row(video.ID, day.AddHours(5), "curl/8.0"), row(999, day, "curl/8.0") };
            // Sharing the first row's `RibbonItemId` makes both video rows count toward one item.
            rows[1].RibbonItemId = rows[0].RibbonItemId;
            var activity = new Activity();
            // The private static parser is called with empty id and lookup caches, so it must
            // resolve the list and item from the site itself.
            typeof(AnalyticsManagement).GetMethod("ParseActivityData", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null,
                new object[] { activity, site.ID, new List<Guid>(), new Dictionary<Guid, SPList>(), new Dictionary<string, SPListItem>(), rows });

            var provider = activity.AllRibbonProviders.Single();
            // The provider site registered for the farm comes out as the farm hub and marked
            // modified.
            Assert.True(provider.IsFarmHub && provider.Modified && !provider.IsWebApplicationHub);
            Assert.Equal(help, provider.SiteUrl);
            // Only one item results: the item-999 row yields no ribbon item.
            RibbonItem item = activity.AllRibbonItems.Single();
            Assert.Equal(new object[] { "Welcome video", "Start", "DefaultVideo", video.ID, true }, new object[] { item.RibbonItemTitle, item.RibbonItemGroup, item.RibbonItemViewer, item.SPItemId, item.Modified });
            // The counts of 2 are the two video rows; the item-999 row adds to none of them.
            Assert.Equal(2, activity.AllClicks.Single().ClickCount);
            Assert.Equal(2, activity.AllClicksByItem.Single().ClickCount);
            Assert.Equal(2, activity.AllClicksByUser.Single().ClickCount);
            // Only the browser row has a scope; the curl row's null `ScopeKey` is not counted.
            Assert.Equal(1, activity.AllClicksByScope.Single().ClickCount);
            Assert.Empty(activity.AllClicksBySelector);
            // The browser agent parses to IE 8, and curl parses with version 0.
            Assert.Equal(new[] { "IE 8", "cURL 0" }, activity.AllClicksByBrowser.Select(b => b.Browser + " " + b.Version));
            Assert.Equal(2, activity.AllClicksBySource.Count);
        }
    }
}
