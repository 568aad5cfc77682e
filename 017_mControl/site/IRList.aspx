<%@ Page Language="C#" AutoEventWireup="false" %>
<html><head><title>mControl - IR commands</title><script src="mControl.js"></script><script><%= API.Command.viewzones_data_js %></script></head>
<body><h2>IR commands</h2><script>nav();</script>
<script>
document.write('<ul>' + where(SystemActCommands).map(function (c) {
	return '<li>' + link('EditIRCommand.aspx', { com: c.id }, c.name) + ' ' + link('delActCmd.aspx', { cmd: c.id }, 'Delete') + '</li>';
}).join('') + '</ul>' + link('EditIRCommand.aspx', { com: '@@ADDCOMMAND@@' }, 'Add IR command'));
</script>
</body></html>
