<%@ Control Language="C#" Inherits="CALRIBEX.Templates.album_block_full" %>
<div class="AlbumBlock">
    <a href="Load.aspx?id=<%# Eval("Id") %>"><img src="Utility/ScaledImage.ashx?cover=<%# Eval("CoverFront") %>&amp;size=100" alt="" /></a>
    <a class="AlbumName" href="Load.aspx?id=<%# Eval("Id") %>"><%# Eval("Name") %></a>
    <span class="ArtistName"><%# Eval("ArtistName") %></span>
    <span class="Year"><%# Eval("ReleaseYear") %></span> <span class="Duration"><%# Eval("DurationString") %></span>
</div>
