<%@ Page Language="C#" AutoEventWireup="false" Inherits="mControl.WebActivation" %>
<html><head><title>mControl - Web activation</title><script src="mControl.js"></script></head>
<body><h2>Web activation</h2><script>nav();</script>
<form runat="server"><p><asp:Label id="lblDesc" runat="server" BorderWidth="1" /></p>
<asp:Button id="auto" runat="server" Text="Activate over the web" />
<p>Activation key <asp:TextBox id="txtCode" runat="server" /> <asp:Button id="manual" runat="server" Text="Activate" /></p></form>
</body></html>
