<%@ Page Language="C#" Inherits="ResourceUpload" %>
<html><body></body></html>
