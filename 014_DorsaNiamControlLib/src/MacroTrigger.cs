/*
 * Builds a macro trigger record from an XML element, adding the owning macro id and an enabled
 * flag to the base record's shared fields; other children are ignored.
 */
using System.Xml;

namespace DorsaNia.mControl.Lib
{
	public sealed class MacroTrigger: BaseRecord
	{
		private int _macroId;
		private bool _enabled;
		


		public override void Construct(XmlNode node)
		{
		base.Construct(node);

		foreach(XmlNode kid in node.ChildNodes)
			switch(kid.Name)
			{
			case "macroid":
				this._macroId = int.Parse(kid.InnerText);
				break;
			case "enabled":
				this._enabled = bool.Parse(kid.InnerText);
				break;
			} // switch on node type
		} // Construct


		public int MacroID
		{
		get { return this._macroId; }
		} // MacroID

		public bool Enabled
		{
		get { return this._enabled; }
		} // Enabled
	} // MacroTrigger
} // DorsaNia.mControl.Lib
