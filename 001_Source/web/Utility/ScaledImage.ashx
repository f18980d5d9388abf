<%@ WebHandler Language="C#" Class="CALRIBEX.Utility.ScaledImage" %>
