<%@ WebService Language="C#" Class="MasterService.NewAccountService" %>
