<%@ Application Language="C#" Inherits="WebBinding.Example.MvcApplication" %>
