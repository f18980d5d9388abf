<%@ Page Language="C#" Inherits="CALRIBEX.Browse" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>CALRIBEX</title>
    <link rel="stylesheet" type="text/css" href="Css/themes/<%= CALRIBEXTheme %>.css" />
</head>
<body class="<%= _Mode %>">
<form id="form1" runat="server">
    <h2 id="heading" runat="server" visible="false"></h2>
    <div id="ArtistInfo" runat="server" visible="false"></div>
    <asp:PlaceHolder ID="plhTrack" runat="server" Visible="false">
        <p><asp:TextBox ID="txtQuery" runat="server" />
           <asp:CheckBox ID="cbLyric" runat="server" />
           <asp:Button ID="btnSearch" runat="server" />
           <asp:DropDownList ID="ddlPage" runat="server" onchange="this.form.submit();" /></p>
    </asp:PlaceHolder>
    <asp:PlaceHolder ID="plhHistory" runat="server" Visible="false">
        <p><asp:Repeater ID="rptYear" runat="server" OnItemDataBound="Year_DataBound"><ItemTemplate>
            <asp:LinkButton ID="lbYear" runat="server" CommandName="Year" CommandArgument="<%# Container.DataItem %>" OnClick="Date_Click"><%# Container.DataItem %></asp:LinkButton>
        </ItemTemplate></asp:Repeater></p>
        <p><asp:Repeater ID="rptMonth" runat="server" OnItemDataBound="Month_DataBound"><ItemTemplate>
            <asp:LinkButton ID="lbMonth" runat="server" CommandName="Month" CommandArgument="<%# Container.DataItem %>" OnClick="Date_Click"><%# Container.DataItem %></asp:LinkButton>
        </ItemTemplate></asp:Repeater></p>
        <p><asp:Repeater ID="rptDay" runat="server" OnItemDataBound="Day_DataBound"><ItemTemplate>
            <asp:LinkButton ID="lbDay" runat="server" CommandName="Day" CommandArgument="<%# Container.DataItem %>" OnClick="Date_Click"><%# Container.DataItem %></asp:LinkButton>
        </ItemTemplate></asp:Repeater></p>
    </asp:PlaceHolder>
    <asp:Repeater ID="rptCommon" runat="server" />
</form>
</body>
</html>
