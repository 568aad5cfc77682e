/*
 * Builds a configuration item record from an XML element: the base record reads its shared fields,
 * then each recognized child sets one field, including the owning group's id, key, value,
 * description and an optional selection list.
 */
using System.Xml;

namespace DorsaNia.mControl.Lib
{
	public sealed class ConfigItem: BaseRecord, IWithId
	{
		private int _groupId;

		private char _access;
		private char _cfgType;

		private string _key;
		private string _value;

		private string _selectList;

		private string _desc;


		public override void Construct(XmlNode node)
		{
		base.Construct(node);

		foreach(XmlNode kid in node.ChildNodes)
			switch(kid.Name)
			{
			case "grp-id":
				// int.Parse throws on non-numeric text; with no grp-id child the id stays 0.
				this._groupId = int.Parse(kid.InnerText);
				break;
			case "access":
				// Access and config type keep only the first character of their text; empty text
				// throws.
				this._access = kid.InnerText[0];
				break;
			case "cfg-type":
				this._cfgType = kid.InnerText[0];
				break;
			case "key":
				this._key = kid.InnerText;
				break;
			case "value":
				this._value = kid.InnerText;
				break;
			case "description":
				this._desc = kid.InnerText;
				break;
			case "select_list":
				this._selectList = kid.InnerText;
				break;
			} // switch on node type
		} // Construct


		public int GroupID
		{
		get { return this._groupId; }
		} // GroupID

		public char AccessType
		{
		get { return this._access; }
		} // AccessType

		public char ConfigType
		{
		get { return this._cfgType; }
		} // ConfigType

		public string ItemKey
		{
		get { return this._key; }
		} // ItemKey

		public string ItemValue
		{
		get { return this._value; }
		} // ItemValue

		public string Description
		{
		get { return this._desc; }
		} // Description

		public string SelectionList
		{
		get { return this._selectList; }
		} // SelectionList
	} // ConfigItem
} // DorsaNia.mControl.Lib
