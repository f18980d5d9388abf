<%@ WebHandler Language="C#" Class="CALRIBEX.DB.Play" %>
