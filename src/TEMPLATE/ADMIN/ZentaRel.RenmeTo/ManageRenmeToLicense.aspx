<%@ Page Language="C#" Inherits="ZentaRel.RenmeTo.ApplicationPages.LicenseManagementPageBase, ZentaRel.RenmeTo" DynamicMasterPageFile="~masterurl/default.master" %>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server"><SharePoint:EncodedLiteral ID="pageTitleLiteral" runat="server" /></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server"><SharePoint:EncodedLiteral ID="pageTitleInTitleAreaLiteral" runat="server" /></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageDescription" runat="server"><SharePoint:EncodedLiteral ID="pageDescriptionLiteral" runat="server" /></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
    <SharePoint:InputFormSection ID="currentLicenseFormSection" runat="server">
        <Template_Description><div class="renmeto-license"><asp:Literal ID="currentLicenseLabel" runat="server" /></div></Template_Description>
    </SharePoint:InputFormSection>
    <SharePoint:InputFormSection ID="licenseKeyFormSection" runat="server">
        <Template_Description><asp:Literal ID="enterLicenseKeyDescription" runat="server" /></Template_Description>
        <Template_InputFormControls>
            <SharePoint:InputFormControl ID="licenseKeyFormControl" runat="server">
                <Template_Control>
                    <asp:TextBox ID="licenseKeyTextBox" TextMode="MultiLine" Rows="8" Columns="60" runat="server" />
                    <SharePoint:InputFormRequiredFieldValidator ID="keyRequiredValidator" ControlToValidate="licenseKeyTextBox" Display="Dynamic" runat="server" />
                    <asp:CustomValidator ID="licenseKeyValidator" ControlToValidate="licenseKeyTextBox" OnServerValidate="ValidateLicenseKey" Display="Dynamic" runat="server" />
                </Template_Control>
            </SharePoint:InputFormControl>
        </Template_InputFormControls>
    </SharePoint:InputFormSection>
    <asp:Button ID="btnOk" Text="OK" OnClick="BtnOk_Click" runat="server" />
</asp:Content>
