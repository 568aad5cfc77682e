<%@ Page Language="C#" AutoEventWireup="false" Inherits="mControl.LicActivate" %>
<html><head><title>mControl - Activation</title><script src="mControl.js"></script></head>
<body><h2>Activation</h2><script>nav();</script>
<form runat="server">Activation key <asp:TextBox id="txtCode" runat="server" /> <asp:Button id="autoBtn" runat="server" Text="Activate" />
<p><asp:Label id="lblDesc" runat="server" /></p></form>
</body></html>
