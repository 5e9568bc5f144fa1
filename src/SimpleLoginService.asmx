<%@ WebService Language="C#" Class="MasterService.SimpleLoginService" %>
