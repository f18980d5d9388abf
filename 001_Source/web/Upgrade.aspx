<%@ Page Language="C#" Inherits="CALRIBEX.Upgrade" %>
