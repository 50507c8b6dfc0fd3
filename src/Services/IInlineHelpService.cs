/*
 * WCF REST contract with one GET operation, which takes a source from the query string and returns
 * a JSON list of InlineHelpItem.
 */
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;
using ZentaRel.RenmeTo.Data;

namespace ZentaRel.RenmeTo.Services
{
    [ServiceContract]
    public interface IInlineHelpService
    {
        [OperationContract]
        [WebGet(UriTemplate = "/GetHelpItems?source={source}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        List<InlineHelpItem> GetHelpItems(string source);
    }
}
