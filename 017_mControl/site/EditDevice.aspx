<%@ Page Language="C#" AutoEventWireup="false" Inherits="mControl.EditDevice" %>
<html><head><title>mControl - Device</title><script src="mControl.js"></script><script><%= API.Command.viewzones_data_js %></script></head>
<body><h2>Device</h2><script>nav();</script>
<script>
var dev = arg('dev'), d = find(SystemDevices, dev) || { zone: arg('zone'), notify: 0 };
document.write(form('saveDevice.aspx', { name: d.name, add: d.address, mod: d.module, img: d.image, zone: d.zone, adap: d.adapter, mprotocol: d.protocol, notify: d.notify, options: d.options },
	{ dev: d.id == null ? '' : dev, url: '@@@' }));
if (<%= deleteOp() %>) document.write(link('delDev.aspx', { device: dev, zone: d.zone, url: 'EditZone.aspx', order: 0, maxDev: 0 }, 'Delete device'));
document.write('<p>Modules: ' + SystemModules.map(function (m) { return h(m.name); }).join(', ') + '<br>Adapters: ' + SystemAdapters.map(function (a) { return h(a.name); }).join(', ') + '</p>');
</script>
</body></html>
