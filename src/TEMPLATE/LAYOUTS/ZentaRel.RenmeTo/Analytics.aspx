<%@ Page Language="C#" Inherits="ZentaRel.RenmeTo.ApplicationPages.AnalyticsPageBase, ZentaRel.RenmeTo" DynamicMasterPageFile="~masterurl/default.master" %>
<%@ Import Namespace="Microsoft.SharePoint.Utilities" %>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server"><%= SPUtility.GetLocalizedString("$Resources:MenuTitle_ViewAnalyticsReport", "ZentaRel.RenmeTo", (uint)System.Threading.Thread.CurrentThread.CurrentUICulture.LCID) %></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server"><%= SPUtility.GetLocalizedString("$Resources:MenuTitle_ViewAnalyticsReport", "ZentaRel.RenmeTo", (uint)System.Threading.Thread.CurrentThread.CurrentUICulture.LCID) %></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
    <asp:Label ID="noDatabaseLabel" CssClass="ms-error" Visible="false" runat="server" Text="The RenmeTo analytics warehouse database is not set up, or it needs an upgrade. A farm administrator can set it up on the Manage Analytics Databases page in Central Administration." />
    <% if (!noDatabaseLabel.Visible) { %>
    <%= DateTimeLocaleScript %>
    <asp:Panel ID="scopeSelectorPanel" runat="server">Scope:
        <asp:DropDownList ID="scopeDropDownList" AutoPostBack="true" OnSelectedIndexChanged="scopeDropDownList_SelectedIndexChanged" runat="server">
            <asp:ListItem Value="Farm" Text="Farm" />
            <asp:ListItem Value="WebApplication" Text="Web application" />
            <asp:ListItem Value="SiteCollection" Text="Site collection" />
        </asp:DropDownList>
    </asp:Panel>
    <asp:Panel ID="webAppSelectorPanel" runat="server">Web application: <SharePoint:WebApplicationSelector ID="webAppSelector" OnContextChange="webAppSelector_ContextChange" runat="server" /></asp:Panel>
    <asp:Panel ID="siteSelectorPanel" runat="server">Site collection: <SharePoint:SiteAdministrationSelector ID="siteSelector" OnContextChange="siteSelector_ContextChange" runat="server" /></asp:Panel>
    <p><asp:Label ID="nonCentralAdminLabel" Visible="false" runat="server" /></p>
    <input type="hidden" id="selectedWebApplicationIdHiddenInput" runat="server" />
    <input type="hidden" id="selectedSiteIdHiddenInput" runat="server" />
    <div id="renmeto-analytics">
        <asp:Panel ID="localeSelectorPanel" runat="server">Locale: <asp:DropDownList ID="localeDropDownList" CssClass="renmeto-analytics-locale" runat="server" /></asp:Panel>
        From <input type="date" name="startDate" /> to <input type="date" name="endDate" />
        by <select name="rangeGroupType"><option>Day</option><option>Week</option><option>Month</option></select>
        <button type="button" name="show">Show</button>
        <div hidden="hidden"><asp:Literal ID="previewLiteral" runat="server" /></div>
        <div class="renmeto-analytics-reports"></div>
    </div>
    <script type="text/javascript" src="Analytics.js" defer="defer"></script>
    <% } %>
</asp:Content>
