<%@ Application Codebehind="Global.asax.cs" Inherits="braneTra.Web.Global" Language="C#" %>
