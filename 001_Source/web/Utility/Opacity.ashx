<%@ WebHandler Language="C#" Class="CALRIBEX.Utility.Opacity" %>
