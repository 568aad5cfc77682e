<%@ Page Language="C#" AutoEventWireup="false" Inherits="mControl.Default" %>
<html><head><title>mControl - Home</title><script src="mControl.js"></script><script><%= API.Command.viewzones_data_js %></script></head>
<body><h2>Home</h2><script>nav();</script>
<span id="navCounterSpan"></span>
<script>
var focusStart;
<%= getResponse() %>
<%= handleError() %>
var s = '';
where(SystemZones).forEach(function (z) {
	s += '<h3>' + h(z.name) + '</h3><ul>';
	where(SystemDevices, 'zone', z.id).forEach(function (d) {
		var mod = SystemModules.filter(function (m) { return m && m.name == d.module; })[0];
		var q = { address: d.address, level: 0, dev: d.id, adap: d.adapter, zone: z.id };
		s += '<li>' + h(d.name) + ' [' + h(d.status) + '] ';
		ModuleCommands.forEach(function (c) { if (mod && c[0].group == mod.cmds) s += link('Default.aspx', Object.assign({ 'function': c[0].command }, q), c[0].command) + ' '; });
		s += form('Default.aspx', { 'function': '' }, q, 'Send') + '</li>';
	});
	where(SystemMacros, 'zone', z.id).forEach(function (m) { s += '<li>Macro ' + h(m.name) + ' ' + wsLink('RunMacro', { macroId: m.id }, 'Run') + '</li>'; });
	s += '</ul>';
});
document.write(s);
</script>
<form id="Form1" runat="server"></form>
</body></html>
