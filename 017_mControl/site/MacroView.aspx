<%@ Page Language="C#" AutoEventWireup="false" Inherits="mControl.MacroView" %>
<html><head><title>mControl - Macros</title><script src="mControl.js"></script><script><%= API.Command.viewzones_data_js %></script></head>
<body><h2>Macros</h2><script>nav();</script>
<span id="navCounterSpan"></span>
<script>
var focusStart;
<%= getResponse() %>
<%= handleError() %>
document.write('<ul>' + where(SystemMacros).map(function (m) {
	return '<li>' + h(m.name) + ' ' + wsLink('RunMacro', { macroId: m.id }, 'Run') + ' ' + wsLink('PauseMacro', { macroId: m.id }, 'Pause') + ' ' + wsLink('StopMacro', { macroId: m.id }, 'Stop') + '</li>';
}).join('') + '</ul>');
</script>
<form id="Form1" runat="server"></form>
</body></html>
