<%@ Page Language="C#" Inherits="ZentaRel.RenmeTo.ApplicationPages.ManageAnalyticsDatabasePageBase, ZentaRel.RenmeTo" DynamicMasterPageFile="~masterurl/default.master" %>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server"><SharePoint:EncodedLiteral ID="pageTitleLiteral" runat="server" /></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server"><SharePoint:EncodedLiteral ID="pageTitleInTitleAreaLiteral" runat="server" /></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageDescription" runat="server"><SharePoint:EncodedLiteral ID="pageDescriptionLiteral" runat="server" /></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
    <asp:Label ID="licenseErrorLabel" CssClass="ms-error" Visible="false" runat="server" />
    <asp:Panel ID="propertySheetPanel" runat="server">
        <asp:Label ID="LabelMessage" runat="server" />
        <asp:Label ID="LabelErrorMessage" CssClass="ms-error" runat="server" />
        <asp:ValidationSummary ID="ValSummary" runat="server" />
        <asp:CheckBox ID="analyticsEnabledCheckBox" Text="Record and report the use of help items (analytics)" AutoPostBack="true" OnCheckedChanged="analyticsEnabledCheckBox_CheckedChanged" runat="server" />
        <asp:PlaceHolder ID="databasesPlaceholder" runat="server">
            <SharePoint:ContentDatabaseSection ID="dbSection_Staging" runat="server" />
            <asp:CustomValidator ID="stagingDatabaseValidator" OnServerValidate="ValidateStagingDatabase" Display="None" runat="server" />
            <SharePoint:ContentDatabaseSection ID="dbSection_Warehouse" runat="server" />
            <asp:CustomValidator ID="warehouseDatabaseValidator" OnServerValidate="ValidateWarehouseDatabase" Display="None" runat="server" />
        </asp:PlaceHolder>
        <asp:Button ID="OkButton" Text="OK" OnClick="OnOkButtonClick" runat="server" />
    </asp:Panel>
</asp:Content>
