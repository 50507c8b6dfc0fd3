<%@ Page Language="C#" MasterPageFile="~/default.master" %>
<%@ Import Namespace="Microsoft.SharePoint" %>
<%-- Stands in for SharePoint's site settings page (_layouts/15/settings.aspx), where the product's settings pages
     send the user back: the site's title and links to the product's site pages. --%>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server">Site Settings</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server">Site Settings: <%: SPContext.Current.Web.Title %></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
    <ul>
        <li><a href="ZentaRel.RenmeTo/ManageRenmeToHelpProviderSettings.aspx">RenmeTo help provider settings</a></li>
        <li><a href="ZentaRel.RenmeTo/ManageRenmeToHelpConsumerSettings.aspx">RenmeTo help consumer settings</a></li>
        <li><a href="ZentaRel.RenmeTo/ManageRenmeToHelpItems.aspx">RenmeTo help items</a></li>
        <li><a href="ZentaRel.RenmeTo/Analytics.aspx">RenmeTo analytics</a></li>
    </ul>
</asp:Content>
