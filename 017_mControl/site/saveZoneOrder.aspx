<%@ Page Language="C#" AutoEventWireup="false" Inherits="mControl.saveZoneOrder" %>
<html><body><form runat="server"><asp:Button id="Button1" runat="server" Text="Save" /></form></body></html>
