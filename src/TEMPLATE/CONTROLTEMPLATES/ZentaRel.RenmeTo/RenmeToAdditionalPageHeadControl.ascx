<%@ Control Language="C#" Inherits="ZentaRel.RenmeTo.ApplicationPages.RenmeToAdditionalPageHeadControlPageBase, ZentaRel.RenmeTo" %>
