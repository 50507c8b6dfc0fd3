/*
 * Carries the values of one new Activity row from the caller to ActivityData.AddActivity. It is a
 * plain bag of settable properties with no checks and no defaults beyond the language's: unset
 * strings stay null, Locale is 0, Date is DateTime.MinValue and the Guids are Guid.Empty.
 */
using System;
using ZentaRel.RenmeTo.Utilities;

namespace ZentaRel.RenmeTo.Data.ActivityData
{
    public partial class ActivityData
    {
        /// <summary>
        /// One row of the Activity table as ActivityData.AddActivity writes it.
        /// </summary>
        public class AddActivityInputData
        {
            public string IDVisit { get; set; }
            public int Locale { get; set; }
            public DateTime Date { get; set; }
            public AnalyticsManagement.ActivitySource Source { get; set; }
            public string Version { get; set; }
            public AnalyticsManagement.ActivityType MenuType { get; set; }
            public string LinkHref { get; set; }
            public string LinkText { get; set; }
            public string Selector { get; set; }
            public string ServerName { get; set; }
            public string SiteUrl { get; set; }
            public string UserDisplayName { get; set; }
            public string UserLogonName { get; set; }
            public string UserEmail { get; set; }
            public string ServerUrl { get; set; }
            public Guid SiteId { get; set; }
            public Guid WebApplicationId { get; set; }
            /// <summary>
            /// Nullable, unlike the other numbers, so a row can have no parent; the other parent
            /// fields are strings that stay null unless they are set.
            /// </summary>
            public int? ParentId { get; set; }
            public string ParentList { get; set; }
            public string ParentListUrl { get; set; }
            public string ParentItemTitle { get; set; }
            public string ClientBrowser { get; set; }
            public string ClientIP { get; set; }
            public string SessionId { get; set; }
            public string RuleName { get; set; }
        }
    }
}
