<%@ Page Language="C#" Inherits="ZentaRel.RenmeTo.ApplicationPages.RenameRenmeToHelpItemGroupsPageBase, ZentaRel.RenmeTo" DynamicMasterPageFile="~masterurl/default.master" %>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server"><SharePoint:EncodedLiteral Text="<%$Resources:ZentaRel.RenmeTo,RenameRenmeToHelpItemGroups_PageTitle%>" runat="server" /></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server"><SharePoint:EncodedLiteral Text="<%$Resources:ZentaRel.RenmeTo,RenameRenmeToHelpItemGroups_PageTitle%>" runat="server" /></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageDescription" runat="server"><SharePoint:EncodedLiteral Text="<%$Resources:ZentaRel.RenmeTo,RenameRenmeToHelpItemGroups_PageDescription%>" runat="server" /></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
    <p class="ms-error"><asp:Literal ID="pageError" runat="server" /><asp:Literal ID="invalidLicenseLiteral" runat="server" /></p>
    <asp:PlaceHolder ID="propertySheetPlaceHolder" runat="server">
        <p><asp:DropDownList ID="localeDropDownList" AutoPostBack="true" OnSelectedIndexChanged="localeDropDownList_SelectedIndexChanged" runat="server" /></p>
        <p><asp:Literal ID="noGroupsMsgLiteral" runat="server" /></p>
        <asp:Table ID="groupsTable" runat="server" />
        <asp:Button ID="renameButton" Text="<%$Resources:ZentaRel.RenmeTo,RenameRenmeToHelpItemGroups_RenameButtonLabel%>" OnClick="RenameOkButtonClick" runat="server" />
        <input type="button" value="Cancel" onclick="if (parent === window) history.back(); else parent.postMessage('CloseDialog', '*');" />
    </asp:PlaceHolder>
</asp:Content>
