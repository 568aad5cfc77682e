<%@ Page Language="C#" AutoEventWireup="false" Inherits="mControl.EditCamera" %>
<html><head><title>mControl - Camera</title><script src="mControl.js"></script><script><%= API.Command.viewzones_data_js %></script></head>
<body><h2>Camera</h2><script>nav();</script>
<script>
var cam = arg('cam'), d = find(SystemDevices, cam) || {}, o = (d.options || '||||').split('|');
document.write(form('saveCamera.aspx', { name: d.name, add: d.address, mod: d.module, zone: d.zone, port: o[0], uname: o[1], pwd: o[2], jpg: o[4] }, { dev: d.id == null ? '' : cam, url: '@@@' }, 'Save', 'post'));
if (<%= deleteOp() %>) document.write(link('delDev.aspx', { device: cam, zone: d.zone, url: 'CameraList.aspx', order: 0, maxDev: 0 }, 'Delete camera'));
</script>
</body></html>
