<%@ Application Codebehind="Global.asax.cs" Inherits="EVROLIN.Login.MvcApplication" Language="C#" %>
