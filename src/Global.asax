<%@ Application Inherits="MasterService.Global" Language="C#" %>
