/*
 * Builds a configuration group record from an XML element, taking shared fields from the base
 * record, then the visible flag and description from child elements.
 */
using System.Xml;

namespace DorsaNia.mControl.Lib
{
	public sealed class ConfigGroup: BaseRecord, IWithId
	{
		private bool _visible;

		private string _desc;



		public override void Construct(XmlNode node)
		{
		base.Construct(node);

		foreach(XmlNode kid in node.ChildNodes)
			switch(kid.Name)
			{
			case "visible":
				// bool.Parse throws unless the text is true or false.
				this._visible = bool.Parse(kid.InnerText);
				break;
			case "description":
				this._desc = kid.InnerText;
				break;
			} // switch on node type
		} // Construct


		public bool Visible
		{
		get { return this._visible; }
		} // Visible

		public string Description
		{
		get { return this._desc; }
		} // Description
	} // ConfigGroup
} // DorsaNia.mControl.Lib
