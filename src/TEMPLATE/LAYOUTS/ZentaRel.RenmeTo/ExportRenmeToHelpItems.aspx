<%@ Page Language="C#" Inherits="ZentaRel.RenmeTo.ApplicationPages.ExportRenmeToHelpItemsPageBase, ZentaRel.RenmeTo" DynamicMasterPageFile="~masterurl/default.master" %>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server"><SharePoint:EncodedLiteral Text="<%$Resources:ZentaRel.RenmeTo,ExportRenmeToHelpItems_PageTitle%>" runat="server" /></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server"><SharePoint:EncodedLiteral Text="<%$Resources:ZentaRel.RenmeTo,ExportRenmeToHelpItems_PageTitle%>" runat="server" /></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageDescription" runat="server"><SharePoint:EncodedLiteral Text="<%$Resources:ZentaRel.RenmeTo,ExportRenmeToHelpItems_PageDescription%>" runat="server" /></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
    <p class="ms-error"><asp:Literal ID="pageError" runat="server" /><asp:Literal ID="invalidLicenseLiteral" runat="server" /></p>
    <asp:PlaceHolder ID="propertySheetPlaceHolder" runat="server">
        <asp:PlaceHolder ID="exportItemsMessagePlaceHolder" Visible="false" runat="server"><p><asp:Label ID="exportItemsMessageLabel" runat="server" /></p></asp:PlaceHolder>
        <SharePoint:InputFormSection Title="<%$Resources:ZentaRel.RenmeTo,ExportRenmeToHelpItems_ExportScopeLabel%>" Description="<%$Resources:ZentaRel.RenmeTo,ExportRenmeToHelpItems_ExportScopeDescription%>" runat="server"><Template_InputFormControls>
            <asp:CheckBox ID="allLocalesCheckBox" Text="<%$Resources:ZentaRel.RenmeTo,ExportRenmeToHelpItems_ExportAllLocalesLabel%>" AutoPostBack="true" OnCheckedChanged="AllLocalesCheckBoxCheckedChanged" runat="server" />
            <asp:CheckBoxList ID="localesCheckBoxList" RepeatLayout="Flow" runat="server" />
        </Template_InputFormControls></SharePoint:InputFormSection>
        <SharePoint:InputFormSection Title="<%$Resources:ZentaRel.RenmeTo,ExportRenmeToHelpItems_ExportFormatLabel%>" Description="<%$Resources:ZentaRel.RenmeTo,ExportRenmeToHelpItems_ExportFormatDescription%>" runat="server"><Template_InputFormControls>
            <asp:DropDownList ID="exportFormatDropDownList" runat="server"><asp:ListItem>XML</asp:ListItem><asp:ListItem>CSV</asp:ListItem></asp:DropDownList>
        </Template_InputFormControls></SharePoint:InputFormSection>
        <asp:Button ID="exportButton" Text="<%$Resources:ZentaRel.RenmeTo,ExportRenmeToHelpItems_ExportLink%>" OnClick="ExportOkButtonClick" runat="server" />
        <input type="button" value="Cancel" onclick="if (parent === window) history.back(); else parent.postMessage('CloseDialog', '*');" />
    </asp:PlaceHolder>
</asp:Content>
