<%@ Application Codebehind="Global.asax.cs" Inherits="webApiRestPro.WebApiApplication" Language="C#" %>
