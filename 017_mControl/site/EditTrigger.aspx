<%@ Page Language="C#" AutoEventWireup="false" %>
<html><head><title>mControl - Trigger</title><script src="mControl.js"></script><script><%= API.Command.viewzones_data_js %></script></head>
<body><h2>Trigger</h2><script>nav();</script>
<script>
var trig = arg('trig'), mac = arg('mac'), t = find(SystemTriggers, trig) || {};
document.write('<p>' + h(t.name) + ' ' + link('ActionList.aspx', { mac: mac }, 'Back to macro') + '</p><ul>' + where(SystemConditions, 'trig', trig).map(function (c) {
	return '<li>' + form('saveCondition.aspx', { type: c.type, cond: c.cond }, { id: c.id, trigid: trig, mac: mac, url: 'EditTrigger.aspx' })
		+ link('mControlCondition.aspx', { cond: c.id, trig: trig, mac: mac }, 'Delete') + '</li>';
}).join('') + '</ul>' + form('saveCondition.aspx', { type: '', cond: '' }, { id: '', trigid: trig, mac: mac, url: 'EditTrigger.aspx' }, 'Add condition'));
</script>
</body></html>
