<%@ Control Language="C#" Inherits="CALRIBEX.Templates.album_block_simple" %>
<tr>
    <td><img src="Utility/ScaledImage.ashx?cover=<%# Eval("CoverFront") %>&amp;size=20" alt="" /></td>
    <td><a href="Load.aspx?id=<%# Eval("Id") %>"><%# Eval("Name") %></a></td>
    <td><%# Eval("ArtistName") %></td>
    <td><%# Eval("ReleaseYear") %></td>
    <td><%# Eval("DurationString") %></td>
</tr>
