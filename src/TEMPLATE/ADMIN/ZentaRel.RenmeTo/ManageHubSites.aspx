<%@ Page Language="C#" Inherits="ZentaRel.RenmeTo.ApplicationPages.ManageHubSitesPageBase, ZentaRel.RenmeTo" DynamicMasterPageFile="~masterurl/default.master" %>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server"><SharePoint:EncodedLiteral ID="pageTitleLiteral" runat="server" /></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server"><SharePoint:EncodedLiteral ID="pageTitleInTitleAreaLiteral" runat="server" /></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageDescription" runat="server"><SharePoint:EncodedLiteral ID="pageDescriptionLiteral" runat="server" /></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
    <asp:Label ID="licenseErrorLabel" CssClass="ms-error" Visible="false" runat="server" />
    <asp:Panel ID="propertySheetPanel" runat="server">
        <asp:Label ID="LabelMessage" runat="server" />
        <asp:Label ID="LabelErrorMessage" CssClass="ms-error" runat="server" />
        <asp:ValidationSummary ID="ValSummary" runat="server" />
        <SharePoint:InputFormSection Title="Farm hub site collection" Description="The site collection whose help items every web application of the farm shows. Leave it empty to have none." runat="server">
            <Template_InputFormControls>
                <SharePoint:InputFormControl LabelText="URL:" runat="server">
                    <Template_Control>
                        <SharePoint:InputFormTextBox ID="farmHubUrlTextBox" Columns="60" runat="server" />
                        <SharePoint:InputFormCustomValidator ID="farmHubUrlValidator" ControlToValidate="farmHubUrlTextBox" OnServerValidate="OnValidateUrl"
                            ErrorMessage="The farm hub must be the URL of an existing site collection." Display="Dynamic" runat="server" />
                    </Template_Control>
                </SharePoint:InputFormControl>
            </Template_InputFormControls>
        </SharePoint:InputFormSection>
        <SharePoint:InputFormSection ID="webAppsFormSection" Title="Web application hub site collections" Description="For each web application, the site collection whose help items its sites show. Leave it empty to have none." runat="server">
            <Template_InputFormControls>
                <asp:Repeater ID="webApplicationsRepeater" OnItemCreated="webApplicationsRepeater_ItemCreated" runat="server">
                    <ItemTemplate>
                        <SharePoint:InputFormControl ID="webAppFormControl" LabelText='<%# Eval("WebAppUrl") %>' runat="server">
                            <Template_Control>
                                <SharePoint:InputFormTextBox ID="webAppHubUrlTextBox" Text='<%# Eval("Site") %>' Columns="60" runat="server" />
                                <span class="ms-descriptiontext"><%# Eval("Example") %></span>
                                <SharePoint:InputFormCustomValidator ID="webAppHubUrlValidator" ErrorMessage="Enter the URL of a site collection." Display="Dynamic" runat="server" />
                            </Template_Control>
                        </SharePoint:InputFormControl>
                    </ItemTemplate>
                </asp:Repeater>
            </Template_InputFormControls>
        </SharePoint:InputFormSection>
        <asp:Button ID="OkButton" Text="OK" OnClick="OnOkButtonClick" runat="server" />
    </asp:Panel>
</asp:Content>
