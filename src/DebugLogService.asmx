<%@ WebService Language="C#" Class="MasterService.DebugLogService" %>
