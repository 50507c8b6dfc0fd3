<%@ Page Language="C#" Inherits="ZentaRel.RenmeTo.ApplicationPages.MediaPageBase, ZentaRel.RenmeTo" DynamicMasterPageFile="~masterurl/default.master" %>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server"><asp:Literal ID="pageTitleLiteral" runat="server" /></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server"><asp:Literal ID="titleLiteral" runat="server" /></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
    <div class="renmeto-media"><asp:PlaceHolder ID="viewerPlaceHolder" runat="server" /></div>
    <p><asp:HyperLink ID="popOutLink" Target="_blank" runat="server" /></p>
</asp:Content>
