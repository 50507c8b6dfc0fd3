<%@ Page Language="C#" MasterPageFile="~/default.master" %>
<%@ Import Namespace="System.Linq" %>
<%@ Import Namespace="Microsoft.SharePoint.Administration" %>
<%-- Stands in for Central Administration's timer job page (_admin/jobedit.aspx?JobId=...): the farm's job of that id,
     its title and schedule. --%>
<script runat="server">
    SPJobDefinition Job;

    protected void Page_Load(object sender, EventArgs e)
    {
        Job = SPFarm.Local.TimerService.JobDefinitions.FirstOrDefault(j => j.Id.ToString() == Request.QueryString["JobId"]);
        if (Job == null)
            throw new Microsoft.SharePoint.SPException("The timer job was not found.");
    }
</script>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server">Edit Timer Job</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server">Edit Timer Job: <%: Job.Title %></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
    <p>Schedule: <%: Job.Schedule %></p>
</asp:Content>
