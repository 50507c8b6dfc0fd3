/*
 * WCF REST contract for the analytics endpoint. AddActivity takes a JSON body by POST. The report
 * operations are GETs whose query string values bind to the method parameters of the same names,
 * and their results return as JSON. Bare body style means the JSON is the object itself, with no
 * wrapper named after the operation. Parameters follow the ActivityData query methods: date range,
 * web application, site and locale, then either a RangeGroupType for chart data or paging and sort
 * values for table data.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;
using ZentaRel.RenmeTo.Data;
using ZentaRel.RenmeTo.Utilities;
using ActivityData = ZentaRel.RenmeTo.Data.ActivityData;

namespace ZentaRel.RenmeTo.Services
{
    [ServiceContract]
    public interface IAnalyticsService
    {
        /// <summary>
        /// The request body must be JSON for an AddActivityInputData, and nothing is returned.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json, UriTemplate = "AddActivity", BodyStyle = WebMessageBodyStyle.Bare)]
        void AddActivity(ActivityData.AddActivityInputData data);

        /// <summary>
        /// Dates, GUIDs, ints and the enum are converted from query string text, and rangeGroupType
        /// can be given by member name, such as Day or Month. A value that cannot be converted
        /// fails the request before the method runs.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/GetAllClicks?startDate={startDate}&endDate={endDate}&webApplicationId={webApplicationId}&siteId={siteId}&locale={locale}&rangeGroupType={rangeGroupType}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        List<ActivityData.Clicks> GetAllClicks(DateTime startDate, DateTime endDate, Guid webApplicationId, Guid siteId, int locale, AnalyticsManagement.RangeGroupType rangeGroupType);

        /// <summary>
        /// sortField is compared without case with title, group and locale; an empty or other value
        /// sorts by click count. A pageSize of 0 or less returns every item.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/GetClicksByItem?startDate={startDate}&endDate={endDate}&webApplicationId={webApplicationId}&siteId={siteId}&locale={locale}&pageSize={pageSize}&pageNumber={pageNumber}&sortField={sortField}&ascending={ascending}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        ActivityData.PagedData<ActivityData.ClicksByItem> GetClicksByItem(DateTime startDate, DateTime endDate, Guid webApplicationId, Guid siteId, int locale, int pageSize, int pageNumber, string sortField, bool ascending);

        /// <summary>
        /// Paged like GetClicksByItem; the results are parent list items with their click counts.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/GetClicksByContent?startDate={startDate}&endDate={endDate}&webApplicationId={webApplicationId}&siteId={siteId}&locale={locale}&pageSize={pageSize}&pageNumber={pageNumber}&sortField={sortField}&ascending={ascending}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        ActivityData.PagedData<ActivityData.ClicksByContent> GetClicksByContent(DateTime startDate, DateTime endDate, Guid webApplicationId, Guid siteId, int locale, int pageSize, int pageNumber, string sortField, bool ascending);

        /// <summary>
        /// A paged list of users with click counts; ascending binds from "true" or "false".
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/GetClicksByUser?startDate={startDate}&endDate={endDate}&webApplicationId={webApplicationId}&siteId={siteId}&locale={locale}&pageSize={pageSize}&pageNumber={pageNumber}&sortField={sortField}&ascending={ascending}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        ActivityData.PagedData<ActivityData.ClicksByUser> GetClicksByUser(DateTime startDate, DateTime endDate, Guid webApplicationId, Guid siteId, int locale, int pageSize, int pageNumber, string sortField, bool ascending);

        /// <summary>
        /// Returns a click count for each scope and bucket.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/GetClicksByScope?startDate={startDate}&endDate={endDate}&webApplicationId={webApplicationId}&siteId={siteId}&locale={locale}&rangeGroupType={rangeGroupType}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        List<ActivityData.ClicksByScope> GetClicksByScope(DateTime startDate, DateTime endDate, Guid webApplicationId, Guid siteId, int locale, AnalyticsManagement.RangeGroupType rangeGroupType);

        /// <summary>
        /// Chart data per bucket and selector value.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/GetClicksBySelector?startDate={startDate}&endDate={endDate}&webApplicationId={webApplicationId}&siteId={siteId}&locale={locale}&rangeGroupType={rangeGroupType}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        List<ActivityData.ClicksBySelector> GetClicksBySelector(DateTime startDate, DateTime endDate, Guid webApplicationId, Guid siteId, int locale, AnalyticsManagement.RangeGroupType rangeGroupType);

        /// <summary>
        /// Chart data per browser and bucket.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/GetClicksByBrowser?startDate={startDate}&endDate={endDate}&webApplicationId={webApplicationId}&siteId={siteId}&locale={locale}&rangeGroupType={rangeGroupType}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        List<ActivityData.ClicksByBrowser> GetClicksByBrowser(DateTime startDate, DateTime endDate, Guid webApplicationId, Guid siteId, int locale, AnalyticsManagement.RangeGroupType rangeGroupType);

        /// <summary>
        /// Chart data per bucket and source value.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/GetClicksBySource?startDate={startDate}&endDate={endDate}&webApplicationId={webApplicationId}&siteId={siteId}&locale={locale}&rangeGroupType={rangeGroupType}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        List<ActivityData.ClicksBySource> GetClicksBySource(DateTime startDate, DateTime endDate, Guid webApplicationId, Guid siteId, int locale, AnalyticsManagement.RangeGroupType rangeGroupType);

        /// <summary>
        /// Takes no parameters and returns a single string serialized as JSON.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/GetJobSchedulerUrl", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        string GetJobSchedulerUrl();
    }
}
