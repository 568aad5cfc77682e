<%@ Page Language="C#" AutoEventWireup="false" Inherits="mControl.Configuration" %>
<html><head><title>mControl - Configuration</title><script src="mControl.js"></script><script><%= API.Command.viewzones_data_js %></script></head>
<body><h2>Configuration</h2><script>nav();</script>
<script><%= API.Command.config_data_js %></script>
<script>
var s = '';
CfgGrpId.forEach(function (g, i) {
	s += '<h3>' + h(CfgGrpTitle[i]) + '</h3><table>';
	CfgItemGrpId.forEach(function (gi, j) { if (gi == g) s += '<tr><td>' + h(CfgItemTitle[j]) + '</td><td>' + h(CfgItemKey[j]) + '</td><td>' + h(CfgItemValue[j]) + '</td></tr>'; });
	s += '</table>';
});
document.write(s + '<p><a href="Settings.aspx">Edit location and style</a></p>');
</script>
</body></html>
