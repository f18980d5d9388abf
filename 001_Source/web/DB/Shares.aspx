<%@ Page Language="C#" Inherits="CALRIBEX.DB.Shares" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>CALRIBEX - Shares</title>
</head>
<body>
<form id="form1" runat="server">
    <h1>Shares</h1>
    <p><asp:LinkButton ID="lbShares" runat="server" Text="Shares" CommandArgument="Shares" OnClick="Nav_Click" />
       | <asp:LinkButton ID="blTracks" runat="server" Text="Disabled tracks" CommandArgument="Tracks" OnClick="Nav_Click" /></p>
    <asp:PlaceHolder ID="plhShares" runat="server">
        <asp:GridView ID="gvShare" runat="server" AutoGenerateColumns="false" DataKeyNames="Id,ParentId"
            OnRowEditing="Share_Edit" OnRowUpdating="Share_Update" OnRowCancelingEdit="Share_Cancel" OnRowDeleting="Share_Delete">
            <Columns>
                <asp:CheckBoxField DataField="Enabled" HeaderText="Enabled" />
                <asp:BoundField DataField="Name" HeaderText="Name" />
                <asp:BoundField DataField="Path" HeaderText="Path" ReadOnly="true" />
                <asp:BoundField DataField="Priority" HeaderText="Priority" />
                <asp:CommandField ShowEditButton="true" ShowDeleteButton="true" />
            </Columns>
        </asp:GridView>
        <h2>Add share</h2>
        <p>Name <asp:TextBox ID="txtName" runat="server" /></p>
        <p>Path <asp:TextBox ID="txtPath" runat="server" /></p>
        <p>Priority <asp:TextBox ID="txtPriority" runat="server" Text="10" /></p>
        <p><asp:CheckBox ID="cbEnabled" runat="server" Text="Enabled" Checked="true" /></p>
        <asp:Button ID="Button1" runat="server" Text="Add" OnClick="AddShare_Click" />
    </asp:PlaceHolder>
    <asp:PlaceHolder ID="plhTracks" runat="server" Visible="false">
        <asp:GridView ID="gvTrack" runat="server" AutoGenerateColumns="false" DataKeyNames="TrackId" OnRowCommand="Track_Command">
            <Columns>
                <asp:BoundField DataField="TrackName" HeaderText="Track" />
                <asp:BoundField DataField="ShareName" HeaderText="Share" />
                <asp:ButtonField CommandName="Enable" Text="Enable" />
            </Columns>
        </asp:GridView>
    </asp:PlaceHolder>
</form>
</body>
</html>
