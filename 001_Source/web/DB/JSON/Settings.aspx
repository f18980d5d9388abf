<%@ Page Language="C#" Inherits="CALRIBEX.DB.JSON.Settings" %>
