<%@ WebService Language="C#" CodeBehind="AlarmCenter_Services.asmx.cs" Class="AlarmCenterWeb.AlarmCenter_Services" %>
