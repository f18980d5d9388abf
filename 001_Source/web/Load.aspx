<%@ Page Language="C#" Inherits="CALRIBEX.Load" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>CALRIBEX</title>
    <link rel="stylesheet" type="text/css" href="Css/themes/<%= CALRIBEXTheme %>.css" />
</head>
<body>
<form id="Form1" runat="server">
    <img src="Utility/ScaledImage.ashx?cover=<%# CurrentArtist.Albums[0].CoverFront %>&amp;size=150" alt="" />
    <h2><%# CurrentArtist.Albums[0].Name %></h2>
    <p><a href="Browse.aspx?t=album&amp;id=<%# CurrentArtist.Id %>"><%# CurrentArtist.Name %></a> <%# CurrentArtist.Albums[0].ReleaseYear %></p>
    <table class="SimpleList">
    <asp:Repeater ID="rptTrack" runat="server" OnItemCreated="Track_Created"><ItemTemplate>
        <tr>
            <td><input type="checkbox" id="cbSelect" runat="server" value='<%# Eval("Id") %>' /></td>
            <td><%# Eval("Number") %></td>
            <td><%# Eval("Name") %></td>
            <td><%# Eval("DurationString") %></td>
        </tr>
    </ItemTemplate></asp:Repeater>
    </table>
    <input type="button" value="Play" onclick="parent.CALRIBEX.PlayChecked(document);" />
</form>
</body>
</html>
