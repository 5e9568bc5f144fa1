<%@ Page Language="C#" Inherits="SignageStudio" %>
<html><head><title>Signage Studio <%= m_version %></title></head><body><p>Signage Studio <%= m_version %></p></body></html>
