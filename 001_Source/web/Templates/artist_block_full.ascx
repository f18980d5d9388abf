<%@ Control Language="C#" Inherits="CALRIBEX.Templates.artist_block_full" %>
<div class="ArtistBlock">
    <a class="ArtistName" href="Browse.aspx?t=album&amp;id=<%# Eval("Id") %>"><%# Eval("Name") %></a>
    <span class="ArtistGenre"><%# Eval("Genre") %></span> <span class="Duration"><%# Eval("DurationString") %></span>
    <div class="ArtistAlbums"><asp:Repeater ID="rptArtistAlbum" runat="server"><ItemTemplate>
        <a href="Load.aspx?id=<%# Eval("Id") %>"><img src="Utility/ScaledImage.ashx?cover=<%# Eval("CoverFront") %>&amp;size=50" alt="" /></a>
    </ItemTemplate></asp:Repeater></div>
</div>
