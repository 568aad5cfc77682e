<%@ Page Language="C#" AutoEventWireup="false" Inherits="mControl.CameraList" %>
<html><head><title>mControl - Cameras</title><script src="mControl.js"></script><script><%= API.Command.viewzones_data_js %></script></head>
<body><h2>Cameras</h2><script>nav();</script>
<script>
var cams = where(SystemDevices, 'adapter', 'IPCAMDRV');
document.write('<ul>' + cams.map(function (d, i) {
	return '<li>' + link('CameraView.aspx', { cam: d.id }, d.name) + ' ' + link('EditCamera.aspx', { cam: d.id }, 'Edit') + ' '
		+ link('delDev.aspx', { device: d.id, zone: d.zone, url: 'CameraList.aspx', order: i, maxDev: cams.length }, 'Delete') + '</li>';
}).join('') + '</ul>' + link('EditCamera.aspx', { cam: '@@ADDDEVICE@@' }, 'Add camera'));
</script>
</body></html>
