<%@ Page Language="C#" Inherits="CALRIBEX.DB.Update" %>
