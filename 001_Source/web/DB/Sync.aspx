<%@ Page Language="C#" Inherits="CALRIBEX.DB.Sync" %>
