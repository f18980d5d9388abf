<%@ Control Language="C#" Inherits="CALRIBEX.Templates.track_header" %>
<table class="SimpleList">
<tr>
    <th><a href="Browse.aspx?t=track&amp;o=TrackNumber&amp;oo=<%= GetOO("TrackNumber") %>">#</a></th>
    <th><a href="Browse.aspx?t=track&amp;o=TrackName&amp;oo=<%= GetOO("TrackName") %>"><%= Translate("track") %></a></th>
    <th><a href="Browse.aspx?t=track&amp;o=ArtistName&amp;oo=<%= GetOO("ArtistName") %>"><%= Translate("artist") %></a></th>
    <th><a href="Browse.aspx?t=track&amp;o=AlbumName&amp;oo=<%= GetOO("AlbumName") %>"><%= Translate("album") %></a></th>
    <th><a href="Browse.aspx?t=track&amp;o=TrackDuration&amp;oo=<%= GetOO("TrackDuration") %>"><%= Translate("duration") %></a></th>
    <th><a href="Browse.aspx?t=track&amp;o=TrackRating&amp;oo=<%= GetOO("TrackRating") %>"><%= Translate("rating") %></a></th>
    <th><a href="Browse.aspx?t=track&amp;o=TrackPlayCount&amp;oo=<%= GetOO("TrackPlayCount") %>"><%= Translate("played") %></a></th>
</tr>
