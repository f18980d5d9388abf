<%@ Page Language="C#" Inherits="CALRIBEX.Default" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>CALRIBEX</title>
    <link id="themeCss" rel="stylesheet" type="text/css" href="Css/themes/<%# CALRIBEXTheme %>.css" />
    <script type="text/javascript" src="Scripts/CALRIBEX.js"></script>
</head>
<body class="<%# ListMode %>">
<form id="form1" runat="server">
    <h1>CALRIBEX</h1>
    <ul id="menu">
        <li><a target="content" href="Browse.aspx?t=artist">Artists</a></li>
        <li><a target="content" href="Browse.aspx?t=album">Albums</a></li>
        <li><a target="content" href="Browse.aspx?t=track">Tracks</a></li>
        <li><a target="content" href="Browse.aspx?t=genre">Genres</a></li>
        <li><a target="content" href="Browse.aspx?t=history">History</a></li>
        <li><a target="content" href="Files.aspx">Folders</a></li>
    </ul>
    <asp:PlaceHolder ID="plhAdmin" runat="server" Visible="<%# IsAdmin %>">
        <ul id="admin">
            <li><a href="DB/Shares.aspx">Shares</a></li>
            <li><a href="DB/Users.aspx">Users</a></li>
            <li><a href="DB/SqlConsole.aspx">SQL console</a></li>
            <li><a href="DB/Sync.aspx" target="_blank">Synchronize</a></li>
            <li><a href="DB/Sync.aspx?a=Full" target="_blank">Full synchronize</a></li>
        </ul>
    </asp:PlaceHolder>
    <object id="player" data="data:application/x-silverlight-2," type="application/x-silverlight-2" width="400" height="40">
        <param name="source" value="ClientBin/CALRIBEX.Player.xap" />
        <param name="onLoad" value="CALRIBEX.PlayerLoaded" />
        <param name="enableHtmlAccess" value="true" />
    </object>
    <p><asp:Label ID="lblTheme" runat="server" AssociatedControlID="ddlTheme" Text="Theme" />
       <asp:DropDownList ID="ddlTheme" runat="server" /></p>
    <iframe name="content" src="Browse.aspx?t=artist" width="100%" height="600" frameborder="0"></iframe>
</form>
</body>
</html>
