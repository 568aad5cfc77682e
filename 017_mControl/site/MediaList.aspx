<%@ Page Language="C#" AutoEventWireup="false" Inherits="mControl.MediaList" %>
<html><head><title>mControl - Media</title><script src="mControl.js"></script><script><%= getList(Request) %></script></head>
<body><h2>Media</h2><script>nav();
var files = getList ? getList.split('|') : [];
document.write('<ul>' + files.map(function (f) { return '<li><a href="' + h(getCamFolder + '/' + f) + '">' + h(f) + '</a> ' + link('delMedia.aspx', { media: f }, 'Delete') + '</li>'; }).join('') + '</ul>');
</script>
</body></html>
