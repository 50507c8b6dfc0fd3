// Stand-in for SharePoint's Microsoft.SharePoint.SPResourceExpressionBuilder, which SharePoint's web.config
// registers for the "Resources" prefix: <%$Resources:File,Key%> in a page reads Key from the hive's
// Resources/File.resx in the request's language (called members only); not Microsoft's code.
using System.CodeDom;
using System.Globalization;
using System.Web.Compilation;
using System.Web.UI;
using Microsoft.SharePoint.Utilities;

namespace Microsoft.SharePoint
{
    public class SPResourceExpressionBuilder : ExpressionBuilder
    {
        public override CodeExpression GetCodeExpression(BoundPropertyEntry entry, object parsedData, ExpressionBuilderContext context) =>
            new CodeMethodInvokeExpression(new CodeTypeReferenceExpression(typeof(SPResourceExpressionBuilder)), nameof(GetString),
                new CodePrimitiveExpression(entry.Expression.Trim()));

        // Called by the compiled page: the text, or "$Resources:File,Key" itself when there is none.
        public static string GetString(string expression) =>
            SPUtility.GetLocalizedString("$Resources:" + expression, null, (uint)CultureInfo.CurrentUICulture.LCID);
    }
}
