<%@ Page Language="C#" AutoEventWireup="false" %>
<html><head><title>mControl - Zones</title><script src="mControl.js"></script><script><%= API.Command.viewzones_data_js %></script></head>
<body><h2>Zones</h2><script>nav();</script>
<script>
var zones = where(SystemZones);
document.write('<ul>' + zones.map(function (z, i) {
	return '<li>' + link('EditZone.aspx', { zone: z.id }, z.name) + ' ' + link('delZone.aspx', { zone: z.id, order: i, nZones: zones.length }, 'Delete') + '</li>';
}).join('') + '</ul>' + form('saveZone.aspx', { zname: '' }, { zone: '', url: '@@@' }, 'Add zone')
	+ '<h3>Order</h3>' + form('saveZoneOrder.aspx', { s: ids(zones) }, { url: 'ManageZones.aspx' }));
</script>
</body></html>
