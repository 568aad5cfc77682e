/*
 * Holds one system setting taken from an XML element, using the element's own tag as the name and
 * its text as the value.
 */
using System.Xml;

namespace DorsaNia.mControl.Lib
{
	public sealed class SystemItem
	{
		private string _name;
		private string _value;

		public void Construct(XmlNode node)
		{
		this._name  = node.Name;
		this._value = node.InnerText;
		} // Construct

		public string Name
		{
		get { return _name; }
		} // Name

		public string Value
		{
		get { return _value; }
		} // Value
	} // SystemItem
} // DorsaNia.mControl.Lib
