<%@ Page Language="C#" Inherits="CALRIBEX.DB.Users" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>CALRIBEX - Users</title>
</head>
<body>
<form id="form1" runat="server">
    <h1>Users</h1>
    <asp:GridView ID="gvUser" runat="server" AutoGenerateColumns="false" DataKeyNames="Id"
        OnRowEditing="User_Edit" OnRowUpdating="User_Update" OnRowCancelingEdit="User_Cancel" OnRowDeleting="User_Delete">
        <Columns>
            <asp:BoundField DataField="Username" HeaderText="User name" />
            <asp:BoundField DataField="Password" HeaderText="Password" />
            <asp:CheckBoxField DataField="IsAdmin" HeaderText="Admin" />
            <asp:CommandField ShowEditButton="true" ShowDeleteButton="true" />
        </Columns>
    </asp:GridView>
    <h2>Add user</h2>
    <p>User name <asp:TextBox ID="txtUsername" runat="server" /></p>
    <p>Password <asp:TextBox ID="txtPassword" runat="server" TextMode="Password" /></p>
    <p><asp:CheckBox ID="cbAdmin" runat="server" Text="Admin" /></p>
    <asp:Button ID="btnAdd" runat="server" Text="Add" OnClick="AddUser_Click" />
</form>
</body>
</html>
