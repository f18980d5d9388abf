<%@ Control Language="C#" Inherits="CALRIBEX.Templates.album_simple_header" %>
<table class="SimpleList">
<tr><th></th><th><%= Translate("album") %></th><th><%= Translate("artist") %></th><th><%= Translate("year") %></th><th><%= Translate("duration") %></th></tr>
