// The site's plain client script: the record constructors that the server's JavaScript data set
// (API.Command.viewzones_data_js) calls, and the helpers the pages use to list the records and to
// build the forms (GET, or POST where they carry a password) whose field names are the names the
// save/del pages read.
function myZone(id, name, order) { this.id = id; this.name = name; this.order = order; }
function myDevice(id, zone, name, address, split, module, protocol, image, notify, visible, adapter, status, order, options, camOpts) {
	this.id = id; this.zone = zone; this.name = name; this.address = address; this.module = module; this.protocol = protocol; this.image = image;
	this.notify = notify; this.adapter = adapter; this.status = status; this.order = order; this.options = options; this.camOpts = camOpts;
}
function myMacro(id, name, image, order, zone, showInZone, enabled) { this.id = id; this.name = name; this.image = image; this.order = order; this.zone = zone; this.enabled = enabled; }
function myTrigger(id, name, macro, order, enabled) { this.id = id; this.name = name; this.macro = macro; this.order = order; this.enabled = enabled; }
function myCondition(id, name, trig, type, cond) { this.id = id; this.name = name; this.trig = trig; this.type = type; this.cond = cond; }
function myAction(id, macro, name, type, command, enabled, order) { this.id = id; this.macro = macro; this.name = name; this.type = type; this.command = command; this.enabled = enabled; this.order = order; }
function myActionCommand(id, name, code, type, order) { this.id = id; this.name = name; this.code = code; this.type = type; this.order = order; }
function myModuleRecord(name, cls, display, desc, protocol, image, caps, tmin, tmax, fields, conds, cmds) { this.name = name; this.cls = cls; this.cmds = cmds; }
function myModuleCmdRecord(group, command) { this.group = group; this.command = command; }
function myAdapterRecord(name) { this.name = name; }
function myUserAcct() {}
function myProtocolRecord() {}
function myCondPropRecord() {}
function myModuleFieldGroup() {}
function myModuleFieldRecord() {}
// the Media Center host's dialog, where the page runs in a plain browser
try { if (!window.external.MediaCenter) window.external.MediaCenter = { Dialog: function (m) { document.write('<p id="error">' + h(m) + '</p>'); } }; } catch (e) { }

function h(s) { return String(s == null ? '' : s).replace(/&/g, '&amp;').replace(/</g, '&lt;').replace(/"/g, '&quot;'); }
function arg(name) { return new URLSearchParams(location.search).get(name) || ''; }
function find(list, id) { for (var i = 0; i < list.length; i++) if (list[i] && list[i].id == id) return list[i]; return null; }
function where(list, key, val) { return list.filter(function (x) { return x && (key == null || x[key] == val); }).sort(function (a, b) { return a.order - b.order; }); }
function ids(list, key) { return list.map(function (x) { return x[key || 'id']; }).join(','); }
function link(page, fields, text) { return '<a href="' + page + '?' + new URLSearchParams(fields) + '">' + h(text) + '</a>'; }
// a form to a handler page (GET unless method says): fields are text inputs, hidden are hidden inputs
function form(page, fields, hidden, button, method) {
	var s = '<form action="' + page + '" method="' + (method || 'get') + '">', k;
	for (k in fields) s += '<label>' + k + ' <input name="' + k + '" value="' + h(fields[k]) + '"></label> ';
	for (k in hidden) s += '<input type="hidden" name="' + k + '" value="' + h(hidden[k]) + '">';
	return s + '<input type="submit" value="' + (button || 'Save') + '"></form>';
}
function nav() {
	document.write('<p>' + ['Default', 'MacroView', 'Automation', 'ManageZones', 'CameraList', 'MediaList', 'IRList', 'Settings', 'Configuration', 'SecurityView', 'mControlDiagnostic', 'WebActivation']
		.map(function (p) { return '<a href="' + p + '.aspx">' + p + '</a>'; }).join(' | ') + '</p><pre id="ws"></pre>');
}
// calls a method of the site's web service and shows its answer
function ws(method, args) {
	var x = new XMLHttpRequest();
	x.open('POST', 'WebService/mServer.asmx/' + method, false);
	x.setRequestHeader('Content-Type', 'application/x-www-form-urlencoded');
	x.send(new URLSearchParams(args || {}).toString());
	document.getElementById('ws').textContent = method + ': ' + x.status + ' ' + x.responseText;
	return false;
}
function wsLink(method, args, text) { return '<a href="#" onclick="return ws(\'' + method + '\', ' + h(JSON.stringify(args)) + ')">' + h(text) + '</a>'; }
