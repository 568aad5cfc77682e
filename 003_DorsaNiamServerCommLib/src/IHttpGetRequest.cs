using System.Net;
using System.IO;

namespace DorsaNia.mServer.CommLib
{
	/// <summary>
	/// Callbackmethod type for Http async reads.
	/// </summary>
	public delegate void HttpReadDoneDelegate(MemoryStream memStream);

	/// <summary>
	/// Lets a caller configure an HttpWebRequest before it is sent.
	/// </summary>
	public interface IHttpRequestSetter
	{
		void SetupRequest(HttpWebRequest request);
	}
}
