<%@ Page Language="C#" Inherits="ZentaRel.RenmeTo.ApplicationPages.DownloadRenmeToHelpItemsPageBase, ZentaRel.RenmeTo" %>
