<%@ WebService Language="C#" Class="MasterService.LoginService" %>
