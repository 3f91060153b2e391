<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="edisgatewayresponse.aspx.cs" Inherits="EDISGatewayResponse" %>

<!DOCTYPE html>
<html>
<head runat="server">
    <title>eDIS Response</title>
    <style>
        .green-text { color: green; }
        .red-text { color: red; }
    </style>
</head>
<body>
    <form id="form1" runat="server">
        <asp:HiddenField ID="hdfldresponse" runat="server" />
        <div id="edisdata" runat="server">
            <asp:PlaceHolder runat="server">
                <p><%= strMessage %></p>
                <p><%= strDesc %></p>
            </asp:PlaceHolder>
            <asp:GridView ID="grdResp" runat="server" />
        </div>
    </form>
    <% if (strDirectURLparams == "true") { %>
    <script>document.getElementById("form1").submit();</script>
    <% } %>
</body>
</html>
