<%@ Page Language="C#" AutoEventWireup="false" Inherits="mControl.SecurityView" %>
<html><head><title>mControl - Security</title><script src="mControl.js"></script><script><%= API.Command.viewzones_data_js %></script></head>
<body><h2>Security</h2><script>nav();</script>
<script>
var sec = SystemModules.filter(function (m) { return m && (m.cls == 'ALARMSYS' || m.cls == 'SENSOR'); }).map(function (m) { return m.name; });
document.write('<ul>' + where(SystemDevices).filter(function (d) { return sec.indexOf(d.module) >= 0; }).map(function (d) { return '<li>' + h(d.name) + ': ' + h(d.status) + '</li>'; }).join('') + '</ul>');
</script>
</body></html>
