<%@ Application Language="C#" %>
<script runat="server">
	// the site's start: hands the site folder to the remoting client, which reads web.config from it
	void Application_Start(object sender, EventArgs e)
	{
		API.Command.PhysicalAppPath = Server.MapPath("~");
	}
</script>
