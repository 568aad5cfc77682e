<%@ Page Language="C#" AutoEventWireup="false" Inherits="mControl.EditZone" %>
<html><head><title>mControl - Zone</title><script src="mControl.js"></script><script><%= API.Command.viewzones_data_js %></script></head>
<body><h2>Zone</h2><script>nav();</script>
<script>
var zone = arg('zone'), add = zone == '@@ADDZONE@@', z = find(SystemZones, zone) || {}, devs = where(SystemDevices, 'zone', zone);
document.write(form('saveZone.aspx', { zname: z.name || '' }, { zone: add ? '' : zone, url: '@@@' }));
if (!add) document.write('<ul>' + devs.map(function (d, i) {
	return '<li>' + link('EditDevice.aspx', { dev: d.id, zone: zone }, d.name) + ' ' + link('delDev.aspx', { device: d.id, zone: zone, url: 'EditZone.aspx', order: i, maxDev: devs.length }, 'Delete') + '</li>';
}).join('') + '</ul>' + link('EditDevice.aspx', { dev: '@@ADDDEVICE@@', zone: zone }, 'Add device')
	+ '<h3>Order</h3>' + form('saveDevOrder.aspx', { s: ids(devs) }, { zone: zone, zname: z.name, nchange: 'false', url: 'EditZone.aspx?zone=' + zone })
	+ (<%= deleteOp() %> ? '<p>' + link('delZone.aspx', { zone: zone, order: 0, nZones: SystemZones.length }, 'Delete zone') + '</p>' : ''));
</script>
</body></html>
