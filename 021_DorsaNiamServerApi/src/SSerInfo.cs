/*
 * A plain holder for one serial port's device path, names, description and open flag; ToString
 * shows the friendly name.
 */
using DorsaNia.mServer.Api;


namespace DorsaNia.mServer.Api
{
	/// <summary>
	/// Serial Port Info
	/// </summary>
	public class SSerInfo
	{
		public string strDevPath = "";
		public string strPortName = "";
		public string strFriendlyName = "";
		public string strPortDesc = "";
		public bool bPortAlreadyOpen = false;

		public override string ToString()
		{
			return strFriendlyName;
		}
	}


}
