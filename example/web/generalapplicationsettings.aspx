<%@ Page Language="C#" MasterPageFile="~/default.master" %>
<%-- Stands in for Central Administration's General Application Settings page, where the product's Central
     Administration pages send the user back: links to those pages. --%>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server">General Application Settings</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server">General Application Settings</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
    <ul>
        <li><a href="_admin/ZentaRel.RenmeTo/ManageRenmeToLicense.aspx">RenmeTo licence</a></li>
        <li><a href="_admin/ZentaRel.RenmeTo/ManageHubSites.aspx">RenmeTo hub sites</a></li>
        <li><a href="_admin/ZentaRel.RenmeTo/ManageAnalyticsDatabase.aspx">RenmeTo analytics databases</a></li>
    </ul>
</asp:Content>
