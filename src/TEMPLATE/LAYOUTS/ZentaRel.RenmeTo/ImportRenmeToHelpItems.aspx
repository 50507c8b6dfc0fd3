<%@ Page Language="C#" Inherits="ZentaRel.RenmeTo.ApplicationPages.ImportRenmeToHelpItemsPageBase, ZentaRel.RenmeTo" DynamicMasterPageFile="~masterurl/default.master" %>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server"><SharePoint:EncodedLiteral Text="<%$Resources:ZentaRel.RenmeTo,ImportRenmeToHelpItems_PageTitle%>" runat="server" /></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server"><SharePoint:EncodedLiteral Text="<%$Resources:ZentaRel.RenmeTo,ImportRenmeToHelpItems_PageTitle%>" runat="server" /></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageDescription" runat="server"><SharePoint:EncodedLiteral Text="<%$Resources:ZentaRel.RenmeTo,ImportRenmeToHelpItems_PageDescription%>" runat="server" /></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
    <p class="ms-error"><asp:Literal ID="pageError" runat="server" /><asp:Literal ID="invalidLicenseLiteral" runat="server" /></p>
    <asp:PlaceHolder ID="propertySheetPlaceHolder" runat="server">
        <SharePoint:InputFormSection Title="<%$Resources:ZentaRel.RenmeTo,ImportRenmeToHelpItems_UploadXmlLabel%>" Description="<%$Resources:ZentaRel.RenmeTo,ImportRenmeToHelpItems_UploadXmlDescription%>" runat="server"><Template_InputFormControls>
            <SharePoint:InputFormControl LabelText="<%$Resources:ZentaRel.RenmeTo,ImportRenmeToHelpItems_XmlFileLabel%>" runat="server"><Template_Control>
                <input type="file" ID="InputFile" runat="server" />
                <SharePoint:InputFormRequiredFieldValidator ControlToValidate="InputFile" Display="Dynamic" ErrorMessage="<%$Resources:ZentaRel.RenmeTo,ImportRenmeToHelpItems_XmlFileMissingError%>" runat="server" />
                <SharePoint:InputFormCustomValidator ControlToValidate="InputFile" OnServerValidate="ValidateFileName" Display="Dynamic" ErrorMessage="<%$Resources:ZentaRel.RenmeTo,ImportRenmeToHelpItems_XmlFileInvalidError%>" runat="server" />
            </Template_Control></SharePoint:InputFormControl>
        </Template_InputFormControls></SharePoint:InputFormSection>
        <SharePoint:InputFormSection Title="<%$Resources:ZentaRel.RenmeTo,ImportRenmeToHelpItems_OverwriteExistingLabel%>" Description="<%$Resources:ZentaRel.RenmeTo,ImportRenmeToHelpItems_OverwriteExistingDescription%>" runat="server"><Template_InputFormControls>
            <asp:RadioButton ID="overwriteYes" GroupName="overwrite" Text="<%$Resources:ZentaRel.RenmeTo,ImportRenmeToHelpItems_OverwriteExistingYesLabel%>" runat="server" />
            <asp:RadioButton ID="overwriteNo" GroupName="overwrite" Checked="true" Text="<%$Resources:ZentaRel.RenmeTo,ImportRenmeToHelpItems_OverwriteExistingNoLabel%>" runat="server" />
        </Template_InputFormControls></SharePoint:InputFormSection>
        <asp:Button ID="importButton" Text="<%$Resources:ZentaRel.RenmeTo,ImportRenmeToHelpItems_ImportLink%>" OnClick="ImportOkButtonClick" runat="server" />
        <input type="button" value="Cancel" onclick="if (parent === window) history.back(); else parent.postMessage('CloseDialog', '*');" />
    </asp:PlaceHolder>
</asp:Content>
