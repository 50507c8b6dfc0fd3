<%@ Page Language="C#" Inherits="ZentaRel.RenmeTo.ApplicationPages.CopyRenmeToHelpItemsLocalePageBase, ZentaRel.RenmeTo" DynamicMasterPageFile="~masterurl/default.master" %>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server"><SharePoint:EncodedLiteral Text="<%$Resources:ZentaRel.RenmeTo,CopyRenmeToHelpItemsLocale_PageTitle%>" runat="server" /></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server"><SharePoint:EncodedLiteral Text="<%$Resources:ZentaRel.RenmeTo,CopyRenmeToHelpItemsLocale_PageTitle%>" runat="server" /></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageDescription" runat="server"><SharePoint:EncodedLiteral Text="<%$Resources:ZentaRel.RenmeTo,CopyRenmeToHelpItemsLocale_PageDescription%>" runat="server" /></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
    <p class="ms-error"><asp:Literal ID="pageError" runat="server" /><asp:Literal ID="invalidLicenseLiteral" runat="server" /></p>
    <asp:PlaceHolder ID="propertySheetPlaceHolder" runat="server">
        <SharePoint:InputFormSection Title="<%$Resources:ZentaRel.RenmeTo,CopyRenmeToHelpItemsLocale_CopyScopeLabel%>" Description="<%$Resources:ZentaRel.RenmeTo,CopyRenmeToHelpItemsLocale_CopyScopeDescription%>" runat="server"><Template_InputFormControls>
            <asp:CheckBoxList ID="localesCheckBoxList" RepeatLayout="Flow" runat="server" />
        </Template_InputFormControls></SharePoint:InputFormSection>
        <SharePoint:InputFormSection Title="<%$Resources:ZentaRel.RenmeTo,CopyRenmeToHelpItemsLocale_OverwriteExistingLabel%>" Description="<%$Resources:ZentaRel.RenmeTo,CopyRenmeToHelpItemsLocale_OverwriteExistingDescription%>" runat="server"><Template_InputFormControls>
            <asp:RadioButton ID="overwriteYes" GroupName="overwrite" Text="<%$Resources:ZentaRel.RenmeTo,CopyRenmeToHelpItemsLocale_OverwriteExistingYesLabel%>" runat="server" />
            <asp:RadioButton ID="overwriteNo" GroupName="overwrite" Checked="true" Text="<%$Resources:ZentaRel.RenmeTo,CopyRenmeToHelpItemsLocale_OverwriteExistingNoLabel%>" runat="server" />
        </Template_InputFormControls></SharePoint:InputFormSection>
        <asp:Button ID="copyButton" Text="<%$Resources:ZentaRel.RenmeTo,CopyRenmeToHelpItemsLocale_CopyButtonLabel%>" OnClick="CopyOkButtonClick" runat="server" />
        <input type="button" value="Cancel" onclick="if (parent === window) history.back(); else parent.postMessage('CloseDialog', '*');" />
    </asp:PlaceHolder>
</asp:Content>
