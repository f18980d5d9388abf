<%@ Application Inherits="CALRIBEX.Global" Language="C#" %>
