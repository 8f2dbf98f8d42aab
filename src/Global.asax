<%@ Application Codebehind="Global.asax.cs" Inherits="Md5LuckyDice.Server.WebApiApplication" Language="C#" %>
