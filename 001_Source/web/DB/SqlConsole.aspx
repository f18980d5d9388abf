<%@ Page Language="C#" Inherits="CALRIBEX.DB.SqlConsole" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>CALRIBEX - SQL console</title>
</head>
<body>
<form id="form1" runat="server">
    <h1>SQL console</h1>
    <p><asp:TextBox ID="txtSQL" runat="server" TextMode="MultiLine" Rows="8" Columns="80" /></p>
    <asp:Button ID="btnSQL" runat="server" Text="Execute" OnClick="SQL_Click" />
    <p><asp:Label ID="lblError" runat="server" /></p>
</form>
</body>
</html>
