<%@ Page Language="C#" AutoEventWireup="false" Inherits="mControl.Diagnostic" %>
<html><head><title>mControl - Diagnostic</title><script src="mControl.js"></script><script><%= API.Command.viewzones_data_js %></script></head>
<body><h2>Diagnostic</h2><script>nav();</script>
<script>
document.write('<p>Instance ' + h(UniqueInstanceName) + ', version ' + h(CurrentVersion) + ', web version ' + h(WebVersion) + ', up ' + h(Server_UpTime) + '</p><p>'
	+ ['Ping', 'GetVersion', 'GetWebVersion', 'IsNewUpdateAvail', 'GetRegisteredUser', 'GetQueuedEvents'].map(function (m) { return wsLink(m, {}, m); }).join(' | ') + '</p>');
</script>
</body></html>
