<%@ Control Language="C#" Inherits="CALRIBEX.Templates.artist_simple_header" %>
<table class="SimpleList">
<tr><th><%= Translate("artist") %></th><th><%= Translate("genre") %></th><th><%= Translate("duration") %></th></tr>
