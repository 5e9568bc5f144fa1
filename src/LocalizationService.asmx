<%@ WebService Language="C#" Class="MasterService.LocalizationService" %>
