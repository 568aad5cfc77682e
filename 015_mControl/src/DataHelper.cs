using System;
using Microsoft.MediaCenter.UI;
using mControl.Code;
using System.Xml;

namespace mControl
{
    internal static class DataHelper
    {
        /// <param name="path"></param>
        public static XmlNodeList GetXmlNodeList(String path)
        {
            // Build Xml Document
            XmlDocument xmldoc = new XmlDocument();
            // With the resolver disabled, the server's XML cannot pull in external entities or
            // DTDs.
            xmldoc.XmlResolver = null;
            Application.Logger.DebugFormat("Getting xml for path [{0}] data using remoting", path);

            // By default the XmlDataSet is returned from the server; with no server nothing is
            // found, and the lists show their placeholders.
            if (LibLink.IsConnected)
                xmldoc.LoadXml(LibLink._mServer.GetXmlDataSet());
            Application.Logger.DebugFormat("Data retrieved OK.", path);
            return xmldoc.SelectNodes(path);
        }
    }
}
