<%@ Page Language="C#" AutoEventWireup="false" Inherits="mControl.EditIRCommand" %>
<html><head><title>mControl - IR command</title><script src="mControl.js"></script><script><%= API.Command.viewzones_data_js %></script></head>
<body><h2>IR command</h2><script>nav();</script>
<script>
var com = arg('com'), c = find(SystemActCommands, com) || {};
document.write(form('saveActionCmd.aspx', { name: c.name, command: c.code }, { act: c.id == null ? '' : com, url: 'IRList.aspx' }));
if (<%= deleteOp() %>) document.write(link('delActCmd.aspx', { cmd: com }, 'Delete IR command'));
</script>
<p>Learn on device <input id="irdev" size="4">
<button onclick="ws('IrStartLearning', { deviceId: irdev.value })">Start</button> <button onclick="ws('IrStopLearning', { deviceId: irdev.value })">Stop</button>
<button onclick="ws('IrTestCCFCode', { deviceId: irdev.value, ccfCode: document.getElementsByName('command')[0].value })">Test code</button></p>
</body></html>
