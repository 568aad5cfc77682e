using System.Xml;
using System.Collections.Generic;

namespace DorsaNia.mControl.Lib
{
	/// <summary>
	/// Base for an address or options block: a list of "component" children, kept in document
	/// order.
	/// </summary>
	public abstract class ModuleField
	{
		private const int EXPECTED_FIELDS = 2; // address + options -- naturally INDEPENDENT of the number of components!

		private IList<ModuleComponent>          _components;

		public virtual void Construct(XmlNode node)
		{
		ModuleComponent newComp;

		// The list is always created, even with no components, so Components is never null after
		// Construct.
		this._components = new List<ModuleComponent>();
		foreach (XmlNode kid in node.ChildNodes)
			switch(kid.Name)
			{
			case "component":
				newComp = new ModuleComponent();
				newComp.Construct(kid);
				this._components.Add(newComp);

				break;
			} // switch on node type
		} // Construct


		public IList<ModuleComponent> Components
		{
		get { return _components; }
		} // Components
	} // ModuleField

	public sealed class ModuleOptions: ModuleField
	{
		public override void Construct(XmlNode node)
		{
		base.Construct(node);
		} // Construct
	} // ModuleOptions

	/// <summary>
	/// Address definition: how the address parts are joined, a validation pattern, a message for
	/// invalid addresses, and enrollment timeouts.
	/// </summary>
	public sealed class ModuleAddress: ModuleField
	{
		private string _addressJoiner;
		private string _addressRegex;
		private string _invalidMsg;
		
		private bool   _moduleAutoSelect;

		private int    _enrollTimeout;
		private int    _unenrollTimeout;

		public override void Construct(XmlNode node)
		{
		base.Construct(node);

		this._addressJoiner    = Helper.GetAttribute(node, "addressPartsJoiner");
		this._addressRegex     = Helper.GetAttribute(node, "addressRegex");
		// Empty unless an "invalidAddrMsg" child element is present.
		this._invalidMsg       = string.Empty;
		
		bool.TryParse(Helper.GetAttribute(node, "moduleAutoSelect"), out this._moduleAutoSelect);

		// A missing or non-numeric timeout becomes 0.
		int.TryParse(Helper.GetAttribute(node, "enrollTimeout"), out this._enrollTimeout);
		int.TryParse(Helper.GetAttribute(node, "unenrollTimeout"), out this._unenrollTimeout);

		XmlNode addrMsg = node.SelectSingleNode("invalidAddrMsg");
		if (addrMsg != null)
			this._invalidMsg = addrMsg.InnerText;
		} // Construct


		public string AddressJoiner
		{
		get { return this._addressJoiner; }
		} // AddressJoiner

		public string AddressRegex
		{
		get { return this._addressRegex; }
		} // AddressRegex

		public string InvalidAddressMsg
		{
		get { return this._invalidMsg; }
		} // InvalidAddressMsg

		public bool ModuleAutoSelect
		{
		get { return this._moduleAutoSelect; }
		} // ModuleAutoSelect		

		public int EnrollTimeout
		{
		get { return this._enrollTimeout; }
		} // EnrollTimeout

		public int UnenrollTimeout
		{
		get { return this._unenrollTimeout; }
		} // UnenrollTimeout
	} // ModuleAddress


	/// <summary>
	/// Group of module fields. Its address or options may be taken from another group named in
	/// "refgrp".
	/// </summary>
	public sealed class ModuleFieldsGroup: IWithName
	{
		private string        _grpName;

		private string        _refAddrGrp;
		private string        _refOptGrp;

		private ModuleAddress _address;
		private ModuleOptions _options;

		public void Construct(XmlNode node)
		{
		this._grpName = node.Attributes["name"].Value;

		foreach (XmlNode kid in node.ChildNodes)
			switch(kid.Name)
			{
			case "address":
				try
				{
				_address = new ModuleAddress();
				_address.Construct(kid);
				
				// If "refgrp" is missing, the indexer throws and the empty catch swallows it. The
				// constructed address is kept and the reference stays null.
				_refAddrGrp = kid.Attributes["refgrp"].Value;
				} catch { } // wait until we verify reference
				break;

			case "options":
				try
				{
				_options = new ModuleOptions();
				_options.Construct(kid);
				
				_refOptGrp = kid.Attributes["refgrp"].Value;
				} catch { } // wait until we verify reference
				break;
			} // switch on node type
		} // Construct

		/// <summary>
		/// Must run after every group is loaded, so the referenced group exists in the list. An
		/// unknown reference name makes the indexer throw.
		/// </summary>
		internal void FixRefModules(mSortedList<string, ModuleFieldsGroup> _fieldGrps)
		{
		// The address is taken over only when this group defines no components of its own. If
		// there was no "address" child, _address stays null here.
		if (this._address != null && this._address.Components.Count == 0 && !string.IsNullOrEmpty(_refAddrGrp))
			this._address = _fieldGrps[_refAddrGrp]._address;
		// Like the address, options are taken over only when this group defines no components of
		// its own.
		if ((this._options == null || this._options.Components.Count == 0) && !string.IsNullOrEmpty(_refOptGrp))
			this._options = _fieldGrps[_refOptGrp]._options;
		} // FixRefModules


		public string Name
		{
		get { return _grpName; }
		} // Name

		public ModuleAddress ModuleAddress
		{
		get { return this._address; }
		} // ModuleAddress

		public ModuleOptions ModuleOptions
		{
		get { return this._options; }
		} // ModuleOptions


		string IHasKey<string>.Key { get { return this.Name; } }
	} // ModuleFieldsGroup
} // DorsaNia.mControl.Lib
