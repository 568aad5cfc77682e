<%@ Page Language="C#" AutoEventWireup="false" Inherits="mControl.Settings" %>
<html><head><title>mControl - Settings</title><script src="mControl.js"></script><script><%= API.Command.viewzones_data_js %></script></head>
<body><h2>Settings</h2><script>nav();</script>
<script><%= API.Command.config_data_js %></script>
<%= API.Command.readData("Settings", Request) %>
<p>Registered user: <span id="user"><%= HttpUtility.HtmlEncode(getUser()) %></span></p>
<script>
function cfg(key) { var i = CfgItemKey.indexOf(key); return i < 0 ? '' : CfgItemValue[i]; }
document.write(form('saveConfig.aspx', { lat: cfg('LATITUDE'), 'long': cfg('LONGITUDE'), theme: cfg('UI_STYLESHEET') }, { url: '@@@' }));
</script>
<p><a href="LicActivate.aspx">Activation key</a> | <a href="WebActivation.aspx">Web activation</a></p>
</body></html>
