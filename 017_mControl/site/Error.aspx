<%@ Page Language="C#" %>
<html><head><title>mControl - Error</title></head>
<body><h2>Error</h2>
<p>Code: <%= HttpUtility.HtmlEncode(Request.QueryString["id"]) %> <%= HttpUtility.HtmlEncode(Request.QueryString["exid"]) %></p>
<p id="msg"><%= HttpUtility.HtmlEncode(Request.QueryString["msg"]) %></p>
<p><a href="Default.aspx">Home</a></p>
</body></html>
