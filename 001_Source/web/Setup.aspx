<%@ Page Language="C#" Inherits="CALRIBEX.Setup" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>CALRIBEX - Setup</title>
    <link rel="stylesheet" type="text/css" href="Css/themes/green.css" />
    <script type="text/javascript">
    function Synchronize() {
        var log = document.getElementById('syncLog');
        var xhr = new XMLHttpRequest();
        xhr.onreadystatechange = function () {
            if (xhr.readyState >= 3) log.innerHTML = xhr.responseText;
            if (xhr.readyState == 4) document.getElementById('syncDone').style.display = '';
        };
        xhr.open('GET', 'DB/Sync.aspx?a=Full', true);
        xhr.send(null);
    }
    </script>
</head>
<body>
<form id="form1" runat="server">
    <h1>CALRIBEX setup</h1>
    <asp:PlaceHolder ID="plhLang" runat="server">
        <h2>1. Language</h2>
        <asp:DropDownList ID="ddlLang" runat="server" />
        <asp:Button ID="btnLang" runat="server" Text="Next" OnClick="LangSet_Click" />
    </asp:PlaceHolder>
    <asp:PlaceHolder ID="plhUser" runat="server" Visible="false">
        <h2>2. Administrator</h2>
        <p>User name <asp:TextBox ID="txtUsername" runat="server" /></p>
        <p>Password <asp:TextBox ID="txtPassword" runat="server" TextMode="Password" /></p>
        <asp:Button ID="btnUser" runat="server" Text="Next" OnClick="UserSave_Click" />
    </asp:PlaceHolder>
    <asp:PlaceHolder ID="plhAdv" runat="server" Visible="false">
        <h2>3. Settings</h2>
        <p><asp:CheckBox ID="cbShareSwitching" runat="server" Text="Enable share switching" /></p>
        <p><asp:CheckBox ID="cbFileCheck" runat="server" Text="Check each file when synchronizing" /></p>
        <p><asp:CheckBox ID="cbCacheLyrics" runat="server" Text="Store found lyrics" Checked="true" /></p>
        <p><asp:CheckBox ID="cbOutputCache" runat="server" Text="Cache the library lists" Checked="true" />
           for <asp:TextBox ID="txtOutputCache" runat="server" Text="12" /> hours</p>
        <p>Remove tracks from the shared queue when
           <asp:DropDownList ID="ddlShared" runat="server">
               <asp:ListItem Value="Played" Text="played" />
               <asp:ListItem Value="Time" Text="older than" />
           </asp:DropDownList>
           <asp:TextBox ID="txtShared" runat="server" Text="60" /> minutes</p>
        <asp:Button ID="btnAdv" runat="server" Text="Next" OnClick="Advanced_Click" />
    </asp:PlaceHolder>
    <asp:PlaceHolder ID="plhMp3" runat="server" Visible="false">
        <h2>4. Music folder</h2>
        <p>Name <asp:TextBox ID="txtShareName" runat="server" /></p>
        <p>Path <asp:TextBox ID="txtPath" runat="server" /></p>
        <asp:Button ID="btnMusic" runat="server" Text="Synchronize" OnClick="Synch_Click" />
    </asp:PlaceHolder>
    <asp:PlaceHolder ID="plhSync" runat="server" Visible="false">
        <h2>Synchronizing</h2>
        <div id="syncLog"></div>
        <p id="syncDone" style="display:none"><a href="Default.aspx">Start CALRIBEX</a></p>
    </asp:PlaceHolder>
</form>
</body>
</html>
