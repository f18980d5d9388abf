<%@ Page Language="C#" Inherits="CALRIBEX.Files" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>CALRIBEX</title>
    <link rel="stylesheet" type="text/css" href="Css/themes/<%= CALRIBEXTheme %>.css" />
</head>
<body>
<form id="Form1" runat="server">
    <script type="text/javascript">var CurrentDirectory = '<%= GetJsDirectory() %>';</script>
    <asp:Repeater ID="rptDir" runat="server" OnItemDataBound="Dir_DataBound">
        <HeaderTemplate><ul class="Folders">
            <li><asp:LinkButton ID="lbParent" runat="server" CommandArgument="<%# ParentDirectory %>" OnClick="Dir_Click">..</asp:LinkButton></li>
        </HeaderTemplate>
        <ItemTemplate>
            <li><asp:LinkButton ID="lbDir" runat="server" CommandArgument="<%# Container.DataItem %>" OnClick="Dir_Click"><%# GetDirectoryName((string)Container.DataItem) %></asp:LinkButton></li>
        </ItemTemplate>
        <FooterTemplate></ul></FooterTemplate>
    </asp:Repeater>
    <asp:Repeater ID="rptTrack" runat="server">
        <HeaderTemplate><ul class="Files"></HeaderTemplate>
        <ItemTemplate><li><%# GetFileName((string)Container.DataItem) %></li></ItemTemplate>
        <FooterTemplate></ul></FooterTemplate>
    </asp:Repeater>
</form>
</body>
</html>
