/*
 * Enumerations that classify recorded activity and choose the report bucket size.
 */
using ZentaRel.RenmeTo.Data;
using ZentaRel.RenmeTo.RenmeToWebPart;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Utilities;
using System.Data.SqlClient;

namespace ZentaRel.RenmeTo.Utilities
{
    public partial class AnalyticsManagement
    {
        public enum ActivityType
        {
            Ribbon,
            Activity
        }

        public enum ActivitySource
        {
            /// <summary>
            /// Numbering starts at 1, so Web, Windows and Mobile are 1, 2 and 3, the Source values
            /// that GetClicksBySource counts.
            /// </summary>
            Web = 1,
            Windows,
            Mobile
        }

        public enum ActivitySelector
        {
            FirstLoadVisit,
            Help,
            Search,
            SuggestedSearch,
            Click
        }

        public enum RangeGroupType
        {
            Day,
            Month,
            /// <summary>
            /// Week is 2 and falls into the weekday default case of the query methods.
            /// </summary>
            Week
        }
    }
}
