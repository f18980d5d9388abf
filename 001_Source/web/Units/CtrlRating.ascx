<%@ Control Language="C#" Inherits="CALRIBEX.Units.CtrlRating" %>
<span class="Rating Rating<%= Rating %>" id="Rating<%= TrackId %>" title="<%= Rating %>"><%= new string('*', Rating) %></span>
