<%@ Page Language="C#" AutoEventWireup="false" Inherits="mControl.CameraView" %>
<html><head><title>mControl - Camera</title><script src="mControl.js"></script><script><%= API.Command.viewzones_data_js %></script></head>
<body><h2>Camera</h2><script>nav();</script>
<script>
var d = find(SystemDevices, arg('cam')) || {}, o = (d.camOpts || '').split('|');
document.write('<p>' + h(d.name) + '</p>' + (o[2] ? '<img src="' + h(o[2]) + '">' : ''));
</script>
</body></html>
