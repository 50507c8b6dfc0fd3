<%@ Page Language="C#" MasterPageFile="~/default.master" %>
<%@ Register TagPrefix="WebPartPages" Namespace="Microsoft.SharePoint.WebPartPages" Assembly="Microsoft.SharePoint" %>
<%@ Register TagPrefix="RenmeTo" Namespace="ZentaRel.RenmeTo.RenmeToWebPart" Assembly="ZentaRel.RenmeTo" %>
<%-- The site page of every site collection: a web part zone holding the RenmeTo web part. Its shared properties
     are those below; a query string may set them for one request (?OverrideTab=true&ScopeKey=...), standing in
     for the properties an editor saves in the tool pane (?ToolPaneView=2 shows the pane). --%>
<script runat="server">
    protected void Page_Load(object sender, EventArgs e)
    {
        foreach (var property in typeof(ZentaRel.RenmeTo.RenmeToWebPart.RenmeToWebPart).GetProperties())
        {
            string value = Request.QueryString[property.Name];
            if (value != null && property.IsDefined(typeof(System.Web.UI.WebControls.WebParts.WebBrowsableAttribute), true))
                property.SetValue(RenmeToWebPart, Convert.ChangeType(value, property.PropertyType), null);
        }
    }
</script>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server">Home</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server">Home</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
    <WebPartPages:WebPartZone ID="MainZone" Title="Main" runat="server">
        <ZoneTemplate>
            <RenmeTo:RenmeToWebPart ID="RenmeToWebPart" Title="RenmeTo" runat="server" />
        </ZoneTemplate>
    </WebPartPages:WebPartZone>
</asp:Content>
