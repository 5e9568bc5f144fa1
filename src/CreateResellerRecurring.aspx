<%@ Page Language="C#" Inherits="CreateResellerRecurring" %>
<html><body></body></html>
