<%@ Control Language="C#" Inherits="CALRIBEX.Templates.genre_header" %>
<table class="SimpleList">
<tr><th><%= Translate("genre") %></th><th><%= Translate("artists") %></th><th><%= Translate("albums") %></th><th><%= Translate("duration") %></th></tr>
