<%@ Page Language="C#" Inherits="ZentaRel.RenmeTo.ApplicationPages.ManageRenmeToHelpItemsPageBase, ZentaRel.RenmeTo" DynamicMasterPageFile="~masterurl/default.master" %>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server"><SharePoint:EncodedLiteral Text="<%$Resources:ZentaRel.RenmeTo,ManageRenmeToHelpItems_PageTitle%>" runat="server" /></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server"><SharePoint:EncodedLiteral Text="<%$Resources:ZentaRel.RenmeTo,ManageRenmeToHelpItems_PageTitle%>" runat="server" /></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageDescription" runat="server"><SharePoint:EncodedLiteral Text="<%$Resources:ZentaRel.RenmeTo,ManageRenmeToHelpItems_PageDescription%>" runat="server" /></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
    <p class="ms-error"><asp:Label ID="pageError" runat="server" /><asp:Literal ID="invalidLicenseLiteral" runat="server" /></p>
    <SharePoint:InputFormSection ID="ribbonItemsViewHeaderTop" Title="<%$Resources:ZentaRel.RenmeTo,ManageRenmeToHelpItems_ViewsLabel%>" runat="server">
        <Template_InputFormControls>
            <SharePoint:EncodedLiteral Text="<%$Resources:ZentaRel.RenmeTo,ManageRenmeToHelpItems_LocaleFilterLabel%>" runat="server" />
            <asp:DropDownList ID="localeDropDownList" AutoPostBack="true" OnSelectedIndexChanged="localeDropDownList_SelectedIndexChanged" runat="server" />
            Items per page: <asp:DropDownList ID="itemsPerPageHeaderDropDownList" AutoPostBack="true" OnSelectedIndexChanged="itemsPerPageHeaderDropDownList_SelectedIndexChanged" runat="server">
                <asp:ListItem>10</asp:ListItem><asp:ListItem>25</asp:ListItem><asp:ListItem>50</asp:ListItem><asp:ListItem>100</asp:ListItem>
            </asp:DropDownList>
        </Template_InputFormControls>
    </SharePoint:InputFormSection>
    <div class="renmeto-itemmenu">
        <SharePoint:MenuItemTemplate ID="ribbonItemsMenuEdit" Text="<%$Resources:ZentaRel.RenmeTo,ManageRenmeToHelpItems_EditItemButtonLabel%>" ClientOnClickScript="SP.Ribbon.PageManager.get_instance().executeRootCommand('EditItemButton_OnClick', {});" runat="server" />
        <SharePoint:MenuItemTemplate ID="ribbonItemsMenuDeleteAll" Text="<%$Resources:ZentaRel.RenmeTo,ManageRenmeToHelpItems_DeleteAllButtonLabel%>" ClientOnClickScript="SP.Ribbon.PageManager.get_instance().executeRootCommand('DeleteAllButton_OnClick', {});" runat="server" />
        <SharePoint:MenuItemTemplate ID="ribbonItemsMenuDeleteLocale" Text="<%$Resources:ZentaRel.RenmeTo,ManageRenmeToHelpItems_DeleteLocaleButtonLabel%>" ClientOnClickScript="SP.Ribbon.PageManager.get_instance().executeRootCommand('DeleteLocaleButton_OnClick', {});" runat="server" />
        <SharePoint:MenuItemTemplate ID="ribbonItemsMenuCopyItem" Text="<%$Resources:ZentaRel.RenmeTo,ManageRenmeToHelpItems_CopyItemButtonLabel%>" ClientOnClickScript="SP.Ribbon.PageManager.get_instance().executeRootCommand('CopyItemButton_OnClick', {});" runat="server" />
    </div>
    <asp:UpdatePanel ID="updatePanel1" runat="server"><ContentTemplate>
        <asp:HiddenField ID="selectedItemsTextBox" runat="server" />
        <asp:Button ID="refreshButton" Text="Refresh" style="display:none" runat="server" />
        <SharePoint:SPGridView ID="ribbonItemsGridView" AutoGenerateColumns="false" OnSorting="SortItemsView" runat="server">
            <Columns>
                <asp:TemplateField><ItemTemplate><input type="checkbox" class="renmeto-select" value="<%# Eval("Id") %>_<%# Eval("Locale") %>" /></ItemTemplate></asp:TemplateField>
                <asp:ImageField DataImageUrlField="RenmeToIcon" HeaderText="<%$Resources:ZentaRel.RenmeTo,ManageRenmeToHelpItems_IconHeader%>" />
                <asp:BoundField DataField="Title" SortExpression="Title" HeaderText="<%$Resources:ZentaRel.RenmeTo,ManageRenmeToHelpItems_TitlesHeader%>" />
                <asp:BoundField DataField="Locale" SortExpression="Locale" HeaderText="<%$Resources:ZentaRel.RenmeTo,ManageRenmeToHelpItems_LocalesHeader%>" />
                <asp:BoundField DataField="Group" SortExpression="Group" HeaderText="<%$Resources:ZentaRel.RenmeTo,ManageRenmeToHelpItems_GroupHeader%>" />
                <asp:BoundField DataField="Sequence" SortExpression="Sequence" HeaderText="<%$Resources:ZentaRel.RenmeTo,ManageRenmeToHelpItems_SequenceHeader%>" />
                <asp:BoundField DataField="RenmeToSize" SortExpression="RenmeToSize" HeaderText="<%$Resources:ZentaRel.RenmeTo,ManageRenmeToHelpItems_SizeHeader%>" />
                <asp:BoundField DataField="RenmeToScope" SortExpression="RenmeToScope" HeaderText="<%$Resources:ZentaRel.RenmeTo,ManageRenmeToHelpItems_ScopeHeader%>" />
                <asp:BoundField DataField="RenmeToSelector" SortExpression="RenmeToSelector" HeaderText="<%$Resources:ZentaRel.RenmeTo,ManageRenmeToHelpItems_SelectorHeader%>" />
                <asp:BoundField DataField="Description" SortExpression="Description" HeaderText="<%$Resources:ZentaRel.RenmeTo,ManageRenmeToHelpItems_DescriptionHeader%>" />
                <asp:BoundField DataField="Link" SortExpression="Link" HeaderText="<%$Resources:ZentaRel.RenmeTo,ManageRenmeToHelpItems_LinkHeader%>" />
                <asp:BoundField DataField="ShowInNewWindow" SortExpression="ShowInNewWindow" HeaderText="<%$Resources:ZentaRel.RenmeTo,ManageRenmeToHelpItems_ShowInNewWindowHeader%>" />
                <asp:BoundField DataField="Viewer" SortExpression="Viewer" HeaderText="<%$Resources:ZentaRel.RenmeTo,ManageRenmeToHelpItems_ViewerHeader%>" />
                <asp:BoundField DataField="RenmeToPermissions" SortExpression="RenmeToPermissions" HeaderText="<%$Resources:ZentaRel.RenmeTo,ManageRenmeToHelpItems_PermissionsHeader%>" />
                <asp:BoundField DataField="Modified" SortExpression="Modified" HeaderText="<%$Resources:ZentaRel.RenmeTo,ManageRenmeToHelpItems_ModifiedHeader%>" />
                <asp:BoundField DataField="Created" SortExpression="Created" HeaderText="<%$Resources:ZentaRel.RenmeTo,ManageRenmeToHelpItems_CreatedHeader%>" />
            </Columns>
        </SharePoint:SPGridView>
        <SharePoint:SPGridViewPager ID="ribbonItemsGridViewPager" GridViewId="ribbonItemsGridView" runat="server" />
        Items per page: <asp:DropDownList ID="itemsPerPageFooterDropDownList" AutoPostBack="true" OnSelectedIndexChanged="itemsPerPageFooterDropDownList_SelectedIndexChanged" runat="server">
            <asp:ListItem>10</asp:ListItem><asp:ListItem>25</asp:ListItem><asp:ListItem>50</asp:ListItem><asp:ListItem>100</asp:ListItem>
        </asp:DropDownList>
    </ContentTemplate></asp:UpdatePanel>
</asp:Content>
