/*
 * Callback signatures with a ClientWrapper sender: one for received bytes with a length, one for
 * disconnection.
 */
using System.Net.Sockets;
using DorsaNia.mServer.Api;

namespace DorsaNia.mServer.Lib
{
	//------------------------------------------------------------------
	internal delegate void DataReceivedHandler(ClientWrapper sender, byte[] data, int len);
	internal delegate void DisconnectedHandler(ClientWrapper sender);
}
