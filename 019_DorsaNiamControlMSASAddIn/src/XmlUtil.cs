/*
 * Holds format strings for tab-indented XML element lines and escapes text for XML content.
 */
using System;
using System.Text;

namespace DorsaNia.mControl.MSASAddIn
{
    class XmlUtil
    {
        public const string XML_ELEMENT_FMT = "\t<{0}>{1}</{0}>\n";
        public const string XML_ELEMENT_ATTR_FMT = "\t<{0} name='{1}' value='{2}' />\n";

        public static string GetValidXmlText(string s)
        {
            StringBuilder sb = new StringBuilder(s);
            // The ampersand is replaced first so that the entities added afterwards are not
            // escaped again; apostrophes are left unchanged.
            sb.Replace("&", "&amp;");
            sb.Replace("<", "&lt;");
            sb.Replace(">", "&gt;");
            sb.Replace("\"", "&quot;");

            return sb.ToString();
        }
    }
}
