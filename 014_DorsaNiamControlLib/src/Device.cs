/*
 * Builds a device record from an XML element. After the base record reads its shared fields, each
 * recognized child element sets one field; unrecognized children are ignored and missing ones
 * leave null, zero or false. Only Status can be changed after construction, so callers can update
 * the current state while the rest stays as loaded.
 */
using System.Xml;

namespace DorsaNia.mControl.Lib
{
	public sealed class Device: BaseRecord
	{
		private int _zoneId;

		private int _notifyFlags;
		private bool _visible;

		private string _module;
		private string _address;

		private string _splitAddress;

		private string _protocol;

		private string _adapter;
		private string _aprotocol;

		private string _image;

		private string _status;

		private string _options;



		public override void Construct(XmlNode node)
		{
		base.Construct(node);

		foreach(XmlNode kid in node.ChildNodes)
			switch(kid.Name)
			{
			case "zoneid":
				// Zone id and notify flags go through int.Parse, so non-numeric text throws
				// FormatException and stops construction partway, leaving earlier fields set.
				this._zoneId = int.Parse(kid.InnerText);
				break;
			case "devimg":
				this._image = kid.InnerText;
				break;
			case "status":
				this._status = kid.InnerText;
				break;
			case "module":
				this._module = kid.InnerText;
				break;
			case "address":
				this._address = kid.InnerText;
				break;
			// Element name matching is case-sensitive, so splitAddress must be spelled with this
			// exact casing.
			case "splitAddress":
				this._splitAddress = kid.InnerText;
				break;
			case "dprotocol":
				this._protocol = kid.InnerText;
				break;
			case "adapter":
				this._adapter = kid.InnerText;
				break;
			case "aprotocol":
				this._aprotocol = kid.InnerText;
				break;
			case "options":
				this._options = kid.InnerText;
				break;
			case "notifyflags":
				this._notifyFlags = int.Parse(kid.InnerText);
				break;
			case "visible":
				this._visible = bool.Parse(kid.InnerText);
				break;
			} // switch on node type
		} // Construct


		public int ZoneID
		{
		get { return this._zoneId; }
		} // ZoneID

		public string Module
		{
		get { return this._module; }
		} // Module

		public string Address
		{
		get { return this._address; }
		} // Address

		public string SplitAddress
		{
		get { return this._splitAddress; }
		} // SplitAddress

		public string Protocol
		{
		get { return this._protocol; }
		} // Protocol

		public string Adapter
		{
		get { return this._adapter; }
		} // Adapter

		public string AdapterProtocol
		{
		get { return this._aprotocol; }
		} // AdapterProtocol

		public string Image
		{
		get { return this._image; }
		} // Image

		public string Status
		{
		get { return this._status; }
		// The only setter on this class; it replaces the loaded status text.
		set { this._status = value; }
		} // Status

		public string Options
		{
		get { return this._options; }
		} // Options

		public bool Visible
		{
		get { return this._visible; }
		} // Visible

		public int NotifyFlags
		{
		get { return _notifyFlags; }
		} // NotifyFlags
	} // Device
} // DorsaNia.mControl.Lib
