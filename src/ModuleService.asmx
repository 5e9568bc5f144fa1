<%@ WebService Language="C#" Class="MasterService.ModuleService" %>
