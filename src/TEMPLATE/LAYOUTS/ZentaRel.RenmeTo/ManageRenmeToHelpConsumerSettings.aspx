<%@ Page Language="C#" Inherits="ZentaRel.RenmeTo.ApplicationPages.RenmeToHelpConsumerSettingsPageBase, ZentaRel.RenmeTo" DynamicMasterPageFile="~masterurl/default.master" %>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server"><SharePoint:EncodedLiteral Text="<%$Resources:ZentaRel.RenmeTo,ManageRenmeToHelpConsumerSettings_PageTitle%>" runat="server" /></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server"><SharePoint:EncodedLiteral Text="<%$Resources:ZentaRel.RenmeTo,ManageRenmeToHelpConsumerSettings_PageTitle%>" runat="server" /></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageDescription" runat="server"><SharePoint:EncodedLiteral Text="<%$Resources:ZentaRel.RenmeTo,ManageRenmeToHelpConsumerSettings_PageDescription%>" runat="server" /></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
    <p class="ms-error"><asp:Literal ID="pageError" runat="server" /><asp:Literal ID="invalidLicenseLiteral" runat="server" /></p>
    <asp:PlaceHolder ID="propertySheetPlaceHolder" runat="server">
        <SharePoint:InputFormSection Title="<%$Resources:ZentaRel.RenmeTo,ManageRenmeToHelpConsumerSettings_SelectorsLabel%>" Description="<%$Resources:ZentaRel.RenmeTo,ManageRenmeToHelpConsumerSettings_SelectorsDescription%>" runat="server">
            <Template_InputFormControls>
                <asp:CheckBox ID="selectorsEnabledCheckBox" Text="<%$Resources:ZentaRel.RenmeTo,ManageRenmeToHelpConsumerSettings_EnableSelectorsLabel%>" runat="server" />
            </Template_InputFormControls>
        </SharePoint:InputFormSection>
        <asp:Button ID="okayButton" Text="OK" OnClick="OkayButtonClick" runat="server" />
        <asp:Button ID="cancelButton" Text="Cancel" OnClick="CancelButtonClick" CausesValidation="false" runat="server" />
    </asp:PlaceHolder>
</asp:Content>
