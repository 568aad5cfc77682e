<%@ Page Language="C#" AutoEventWireup="false" Inherits="mControl.Automation" %>
<html><head><title>mControl - Automation</title><script src="mControl.js"></script><script><%= API.Command.viewzones_data_js %></script></head>
<body><h2>Automation</h2><script>nav();</script>
<script>
document.write('<ul>' + where(SystemMacros).map(function (m) {
	return '<li>' + link('ActionList.aspx', { mac: m.id }, m.name) + (m.enabled ? ' (enabled) ' : ' (disabled) ')
		+ link('saveMacroEnab.aspx', { macid: m.id, enabled: !m.enabled, order: '', url: 'Automation.aspx' }, m.enabled ? 'Disable' : 'Enable') + ' '
		+ link('delMacro.aspx', { mac: m.id }, 'Delete') + '</li>';
}).join('') + '</ul><h3>Order</h3>' + form('saveMacroEnab.aspx', { order: ids(where(SystemMacros)) }, { macid: '', enabled: '', url: 'Automation.aspx' })
	+ '<h3>New macro</h3>' + form('saveMacro.aspx', { mname: '', img: '', zone: '', triggers: 'true' }, { mac: '', url: 'null' }));
</script>
</body></html>
