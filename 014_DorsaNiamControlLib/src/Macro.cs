/*
 * Builds a macro record from an XML element, reading zone, enabled flag, trigger bits, status and
 * image from child elements after the base record's shared fields. Status and image can be
 * replaced later.
 */
using System.Xml;

namespace DorsaNia.mControl.Lib
{
	public sealed class Macro: BaseRecord
	{
		private int _zoneId;

		private int _triggers;
		private bool _enabled;

		private string _status;

		private string _image;
		


		public override void Construct(XmlNode node)
		{
		base.Construct(node);

		foreach(XmlNode kid in node.ChildNodes)
			switch(kid.Name)
			{
			case "zoneid":
				this._zoneId = int.Parse(kid.InnerText);
				break;
			case "enabled":
				this._enabled = bool.Parse(kid.InnerText);
				break;
			case "triggers":
				this._triggers = int.Parse(kid.InnerText);
				break;
			case "status":
				this._status = kid.InnerText;
				break;
			case "image":
				this._image = kid.InnerText;
				break;
			} // switch on node type
		} // Construct


		public int ZoneID
		{
		get { return this._zoneId; }
		} // ZoneID

		public bool Enabled
		{
		get { return this._enabled; }
		} // Enabled

		public bool ShowInZone
		{
		// Only the lowest bit of triggers is tested: triggers 5 (binary 101) shows the macro in
		// its zone, 4 does not.
		get { return (_triggers & 1) == 1; }
		} // ShowInZone

		public string Status
		{
		get { return this._status; }
		set { this._status = value; }
		} // Status

		public string Image
		{
		get { return this._image; }
		set { this._image = value; }
		} // Image
	} // Macro
} // DorsaNia.mControl.Lib
