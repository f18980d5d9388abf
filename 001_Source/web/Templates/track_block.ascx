<%@ Control Language="C#" Inherits="CALRIBEX.Templates.track_block" %>
<%@ Register TagPrefix="CALRIBEX" TagName="Rating" Src="~/Units/CtrlRating.ascx" %>
<tr>
    <td><%# Eval("Number") %></td>
    <td><%# Eval("Name") %></td>
    <td><a href="Browse.aspx?t=album&amp;id=<%# Eval("ArtistId") %>"><%# Eval("ArtistName") %></a></td>
    <td><a href="Load.aspx?id=<%# Eval("AlbumId") %>"><%# Eval("AlbumName") %></a></td>
    <td><%# Eval("DurationString") %></td>
    <td><CALRIBEX:Rating ID="ctrlRating" runat="server" TrackId='<%# Eval("Id") %>' Rating='<%# Eval("Rating") %>' /></td>
    <td><%# Eval("PlayCount") %></td>
</tr>
