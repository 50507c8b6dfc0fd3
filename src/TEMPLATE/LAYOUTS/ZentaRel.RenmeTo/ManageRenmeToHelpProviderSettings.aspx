<%@ Page Language="C#" Inherits="ZentaRel.RenmeTo.ApplicationPages.RenmeToHelpProviderSettingsPageBase, ZentaRel.RenmeTo" DynamicMasterPageFile="~masterurl/default.master" %>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server"><SharePoint:EncodedLiteral Text="<%$Resources:ZentaRel.RenmeTo,ManageRenmeToHelpProviderSettings_PageTitle%>" runat="server" /></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server"><SharePoint:EncodedLiteral Text="<%$Resources:ZentaRel.RenmeTo,ManageRenmeToHelpProviderSettings_PageTitle%>" runat="server" /></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageDescription" runat="server"><SharePoint:EncodedLiteral Text="<%$Resources:ZentaRel.RenmeTo,ManageRenmeToHelpProviderSettings_PageDescription%>" runat="server" /></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
    <p class="ms-error"><asp:Literal ID="pageError" runat="server" /><asp:Literal ID="invalidLicenseLiteral" runat="server" /></p>
    <asp:PlaceHolder ID="propertySheetPlaceHolder" runat="server">
        <SharePoint:InputFormSection Title="<%$Resources:ZentaRel.RenmeTo,ManageRenmeToHelpProviderSettings_VersionLabel%>" Description="<%$Resources:ZentaRel.RenmeTo,ManageRenmeToHelpProviderSettings_VersionDescription%>" runat="server">
            <Template_InputFormControls><asp:Label ID="versionLabel" runat="server" /></Template_InputFormControls>
        </SharePoint:InputFormSection>
        <SharePoint:InputFormSection ID="farmHubLabelSection" Title="<%$Resources:ZentaRel.RenmeTo,ManageRenmeToHelpProviderSettings_FarmHubSiteLabel%>" Description="<%$Resources:ZentaRel.RenmeTo,ManageRenmeToHelpProviderSettings_FarmHubSiteDescription%>" runat="server">
            <Template_InputFormControls><asp:Label ID="farmHubSiteLabel" runat="server" /></Template_InputFormControls>
        </SharePoint:InputFormSection>
        <SharePoint:InputFormSection ID="webAppHubLabelSection" Title="<%$Resources:ZentaRel.RenmeTo,ManageRenmeToHelpProviderSettings_WebAppHubSiteLabel%>" Description="<%$Resources:ZentaRel.RenmeTo,ManageRenmeToHelpProviderSettings_WebAppHubSiteDescription%>" runat="server">
            <Template_InputFormControls><asp:Label ID="webAppHubSiteLabel" runat="server" /></Template_InputFormControls>
        </SharePoint:InputFormSection>
        <asp:UpdatePanel ID="inheritUpdatePanel" UpdateMode="Conditional" runat="server"><ContentTemplate>
            <SharePoint:InputFormSection ID="inheritFormSection" Title="<%$Resources:ZentaRel.RenmeTo,ManageRenmeToHelpProviderSettings_InheritHelpItemsLabel%>" Description="<%$Resources:ZentaRel.RenmeTo,ManageRenmeToHelpProviderSettings_InheritHelpItemsDescription%>" runat="server">
                <Template_InputFormControls>
                    <asp:CheckBox ID="inheritCheckBox" Text="<%$Resources:ZentaRel.RenmeTo,ManageRenmeToHelpProviderSettings_InheritHelpItemsLabel%>" AutoPostBack="true" OnCheckedChanged="OnInheritCheckedChanged" runat="server" />
                    <asp:Panel ID="copyItemsPanel" Visible="false" runat="server">
                        <p><SharePoint:EncodedLiteral Text="<%$Resources:ZentaRel.RenmeTo,ManageRenmeToHelpProviderSettings_CopyItemsLabel%>" runat="server" />: <SharePoint:EncodedLiteral Text="<%$Resources:ZentaRel.RenmeTo,ManageRenmeToHelpProviderSettings_CopyItemsDescription%>" runat="server" /></p>
                        <asp:CheckBox ID="copyFarmHubCheckBox" Text="<%$Resources:ZentaRel.RenmeTo,ManageRenmeToHelpProviderSettings_CopyFarmItemsLabel%>" runat="server" />
                        <asp:CheckBox ID="copyWebHubCheckBox" Text="<%$Resources:ZentaRel.RenmeTo,ManageRenmeToHelpProviderSettings_CopyWebAppItemsLabel%>" runat="server" />
                    </asp:Panel>
                    <asp:Panel ID="deleteCopiedItemsPanel" Visible="false" runat="server">
                        <p><SharePoint:EncodedLiteral Text="<%$Resources:ZentaRel.RenmeTo,ManageRenmeToHelpProviderSettings_DeleteItemsLabel%>" runat="server" />: <SharePoint:EncodedLiteral Text="<%$Resources:ZentaRel.RenmeTo,ManageRenmeToHelpProviderSettings_DeleteItemsDescription%>" runat="server" /></p>
                        <asp:CheckBox ID="deleteFarmItemsCheckBox" Text="<%$Resources:ZentaRel.RenmeTo,ManageRenmeToHelpProviderSettings_DeleteFarmItemsLabel%>" runat="server" />
                        <asp:CheckBox ID="deleteWebAppItemsCheckBox" Text="<%$Resources:ZentaRel.RenmeTo,ManageRenmeToHelpProviderSettings_DeleteWebAppItemsLabel%>" runat="server" />
                    </asp:Panel>
                </Template_InputFormControls>
            </SharePoint:InputFormSection>
        </ContentTemplate></asp:UpdatePanel>
        <SharePoint:InputFormSection ID="enableInlineHelpSection" Title="<%$Resources:ZentaRel.RenmeTo,ManageRenmeToHelpProviderSettings_EnableInlineHelpLabel%>" Description="<%$Resources:ZentaRel.RenmeTo,ManageRenmeToHelpProviderSettings_EnableInlineHelpDescription%>" runat="server">
            <Template_InputFormControls><asp:CheckBox ID="enableInlineHelpCheckBox" Text="<%$Resources:ZentaRel.RenmeTo,ManageRenmeToHelpProviderSettings_EnableInlineHelpLabel%>" runat="server" /></Template_InputFormControls>
        </SharePoint:InputFormSection>
        <SharePoint:InputFormSection Title="<%$Resources:ZentaRel.RenmeTo,ManageRenmeToHelpProviderSettings_CachingLabel%>" Description="<%$Resources:ZentaRel.RenmeTo,ManageRenmeToHelpProviderSettings_CachingDescription%>" runat="server">
            <Template_InputFormControls>
                <asp:CheckBox ID="cachingEnabledCheckBox" Text="<%$Resources:ZentaRel.RenmeTo,ManageRenmeToHelpProviderSettings_EnableCachingLabel%>" runat="server" />
                <SharePoint:InputFormControl LabelText="<%$Resources:ZentaRel.RenmeTo,ManageRenmeToHelpProviderSettings_EnableDurationLabel%>" runat="server"><Template_Control>
                    <SharePoint:InputFormTextBox ID="cacheDurationTextBox" Columns="5" runat="server" />
                    <SharePoint:EncodedLiteral Text="<%$Resources:ZentaRel.RenmeTo,ManageRenmeToHelpProviderSettings_EnableDurationDescription%>" runat="server" />
                    <SharePoint:InputFormRequiredFieldValidator ID="InputFormRequiredFieldValidator1" ControlToValidate="cacheDurationTextBox" Display="Dynamic" ErrorMessage="<%$Resources:ZentaRel.RenmeTo,ManageRenmeToHelpProviderSettings_EnableDurationRequiredError%>" runat="server" />
                    <SharePoint:InputFormRangeValidator ID="cacheDurationRangeValidator" ControlToValidate="cacheDurationTextBox" Type="Integer" MinimumValue="1" MaximumValue="1440" Display="Dynamic" ErrorMessage="<%$Resources:ZentaRel.RenmeTo,ManageRenmeToHelpProviderSettings_EnableDurationInvalidError%>" runat="server" />
                </Template_Control></SharePoint:InputFormControl>
            </Template_InputFormControls>
        </SharePoint:InputFormSection>
        <SharePoint:InputFormSection Title="<%$Resources:ZentaRel.RenmeTo,ManageRenmeToHelpProviderSettings_InlineHelpIconLabel%>" Description="<%$Resources:ZentaRel.RenmeTo,ManageRenmeToHelpProviderSettings_InlineHelpIconDescription%>" runat="server">
            <Template_InputFormControls>
                <SharePoint:InputFormControl LabelText="<%$Resources:ZentaRel.RenmeTo,ManageRenmeToHelpProviderSettings_InlineHelpIconDefaultLabel%>" runat="server"><Template_Control><SharePoint:InputFormTextBox ID="inlineHelpIconDefaultTextBox" Columns="60" runat="server" /></Template_Control></SharePoint:InputFormControl>
                <SharePoint:InputFormControl LabelText="<%$Resources:ZentaRel.RenmeTo,ManageRenmeToHelpProviderSettings_InlineHelpIconHoverLabel%>" runat="server"><Template_Control><SharePoint:InputFormTextBox ID="inlineHelpIconHoverTextBox" Columns="60" runat="server" /></Template_Control></SharePoint:InputFormControl>
            </Template_InputFormControls>
        </SharePoint:InputFormSection>
        <asp:Button ID="okayButton" Text="OK" OnClick="OkayButtonClick" runat="server" />
        <asp:Button ID="cancelButton" Text="Cancel" OnClick="CancelButtonClick" CausesValidation="false" runat="server" />
    </asp:PlaceHolder>
</asp:Content>
