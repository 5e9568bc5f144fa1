<%@ WebService Language="C#" Class="MasterService.DashboardService" %>
