using System;
using System.Xml;
using System.Collections.Generic;

namespace DorsaNia.mControl.Lib
{
	/// <summary>
	/// A named group of condition properties, keyed by property name.
	/// </summary>
	public sealed class ModuleCondPropGroup: IWithName
	{
		private const int EXPECTED_COUNT = 3; // enumerated prop type, test type, value -- naturally INDEPENDENT of the number of properties!

		private string                            _grpName;
		private IDictionary<string, ConditionProperty> _properties;


		public void Construct(XmlNode node)
		{
		this._grpName = node.Attributes["name"].Value;

		ConditionProperty newProp;

		foreach (XmlNode kid in node.ChildNodes)
			switch(kid.Name)
			{
			case "property":
				newProp = new ConditionProperty();
				newProp.Construct(kid);

				// The dictionary is created only when the first property arrives. With no
				// properties, Properties stays null.
				if (_properties == null) _properties = new Dictionary<string, ConditionProperty>(EXPECTED_COUNT);
				// Two properties with the same name make Add throw. Name lookup is case-sensitive.
				this._properties.Add(newProp.Name, newProp);

				break;
			} // switch on node type
		} // Construct

		public string Name
		{
		get { return _grpName; }
		} // Name


		public IDictionary<string, ConditionProperty> Properties
		{
		get { return _properties; }
		} // Properties

		public string[] AllowedProps
		{
		get
			{
			if (this._properties == null) return new string[0];
			ICollection<string> myProps = this._properties.Keys;
			string[] props = new string[myProps.Count];
			myProps.CopyTo(props, 0);
			return props;
			}
		} // AllowedProps

		public bool PropertyExists(string propName)
		{
		return this._properties != null && this._properties.ContainsKey(propName);
		} // PropertyExists


		string IHasKey<string>.Key { get { return this.Name; } }
	} // ModuleCondPropGroup
} // DorsaNia.mControl.Lib
