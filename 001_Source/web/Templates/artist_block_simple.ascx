<%@ Control Language="C#" Inherits="CALRIBEX.Templates.artist_block_simple" %>
<tr>
    <td><a href="Browse.aspx?t=album&amp;id=<%# Eval("Id") %>"><%# Eval("Name") %></a></td>
    <td><%# Eval("Genre") %></td>
    <td><%# Eval("DurationString") %></td>
</tr>
