<%@ Page Language="C#" Inherits="CALRIBEX.Auth" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>CALRIBEX - Sign in</title>
    <link rel="stylesheet" type="text/css" href="Css/themes/green.css" />
</head>
<body>
<form id="form1" runat="server">
    <h1>CALRIBEX</h1>
    <p>User name <asp:TextBox ID="txtUser" runat="server" /></p>
    <p>Password <asp:TextBox ID="txtPwd" runat="server" TextMode="Password" /></p>
    <asp:PlaceHolder ID="plhPersist" runat="server">
        <p><asp:CheckBox ID="cbPersist" runat="server" Text="Remember me" /></p>
    </asp:PlaceHolder>
    <asp:Button ID="btnSubmit" runat="server" Text="Sign in" />
    <asp:PlaceHolder ID="plhNo" runat="server" Visible="false">
        <p class="error">Wrong user name or password.</p>
    </asp:PlaceHolder>
</form>
</body>
</html>
