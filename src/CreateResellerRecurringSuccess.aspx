<%@ Page Language="C#" Inherits="CreateResellerRecurringSuccess" %>
<html><body></body></html>
