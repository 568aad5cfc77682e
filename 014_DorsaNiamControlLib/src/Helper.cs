/*
 * Reads an XML attribute's value, returning the empty string when the attribute is absent or the
 * node has no attribute collection.
 */
using System;
using System.Xml;

namespace DorsaNia.mControl.Lib
{
	internal static class Helper
    {
        public static string GetAttribute(XmlNode node, string attribute)
        {
            try
            {
                XmlAttribute attr = node.Attributes[attribute];
                if (attr != null)
                {
                    return attr.Value;
                }
            }
            catch (NullReferenceException) { }
            return string.Empty;
        }
    }
}
