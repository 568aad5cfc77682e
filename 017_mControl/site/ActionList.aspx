<%@ Page Language="C#" AutoEventWireup="false" Inherits="mControl.ActionList" %>
<html><head><title>mControl - Actions</title><script src="mControl.js"></script><script><%= API.Command.viewzones_data_js %></script></head>
<body><h2>Actions</h2><script>nav();</script>
<script>
var mac = arg('mac'), m = find(SystemMacros, mac) || {}, trigs = where(SystemTriggers, 'macro', mac), acts = where(SystemActions, 'macro', mac);
var url = 'ActionList.aspx?mac=' + mac;
document.write('<h3>Macro</h3>' + form('saveMacro.aspx', { mname: m.name, img: m.image, zone: m.zone, triggers: 'true' }, { mac: mac, url: 'null' })
	+ '<h3>Triggers</h3><ul>' + trigs.map(function (t) {
		return '<li>' + link('EditTrigger.aspx', { trig: t.id, mac: mac }, t.name) + ' ' + form('saveTrigger.aspx', { name: t.name }, { id: t.id, mac: mac, url: url })
			+ link('delTrigger.aspx', { trig: t.id, mac: mac }, 'Delete') + '</li>';
	}).join('') + '</ul>' + form('saveTrigger.aspx', { name: '' }, { id: '', mac: mac, url: url }, 'Add trigger')
	+ '<h3>Actions</h3><ul>' + acts.map(function (a) {
		return '<li>' + form('saveAction.aspx', { type: a.type, cond: a.command }, { act: a.id, macro: mac, url: 'null' }) + link('delAct.aspx', { action: a.id, mac: mac }, 'Delete') + '</li>';
	}).join('') + '</ul>' + form('saveAction.aspx', { type: '', cond: '' }, { act: '', macro: mac, url: 'null' }, 'Add action')
	+ '<h3>Order and enable</h3>' + form('saveActionEnab.aspx', {
		actionOrder: ids(acts), actionID: ids(acts), enabled: ids(acts, 'enabled'), trigOrder: ids(trigs), trigID: ids(trigs), trigEnb: ids(trigs, 'enabled')
	}, { nActions: acts.length, nTrigger: trigs.length, macro: mac, url: url }));
</script>
</body></html>
