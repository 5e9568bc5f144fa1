<%@ Page Language="C#" Inherits="CreateNewAccount" %>
<html><body></body></html>
