<%@ Control Language="C#" Inherits="CALRIBEX.Templates.genre_block" %>
<tr>
    <td><%# Eval("Name") %></td>
    <td><a href="Browse.aspx?t=artist&amp;g=<%# Server.UrlEncode((string)Eval("Name")) %>"><%# Eval("ArtistCount") %> <%# Translate("artists") %></a></td>
    <td><a href="Browse.aspx?t=album&amp;g=<%# Server.UrlEncode((string)Eval("Name")) %>"><%# Translate("albums") %></a></td>
    <td><%# Eval("DurationString") %></td>
</tr>
