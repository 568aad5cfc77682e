/*
 * Fills a command record from an XML element: the base record reads its shared parts first, then
 * each known child element sets one field, and unknown children are skipped.
 */
using System.Xml;

namespace DorsaNia.mControl.Lib
{
	public sealed class Command: BaseRecord
	{
		private string _code;

		private char _asType;

		private string _typeName;

		public override void Construct(XmlNode node)
		{
		base.Construct(node);

		foreach(XmlNode kid in node.ChildNodes)
			switch(kid.Name)
			{
			case "oftype":
				// Only the first character is kept; an empty oftype element throws
				// IndexOutOfRangeException.
				this._asType = kid.InnerText[0];
				break;
			case "typename":
				this._typeName = kid.InnerText;
				break;
			case "code":
				this._code = kid.InnerText;
				break;
			} // switch on node type
		} // Construct


		public string Code
		{
		get { return this._code; }
		} // Code

		public char AsType
		{
		get { return this._asType; }
		} // AsType

		public string TypeName
		{
		get { return this._typeName; }
		} // TypeName
	} // Command
} // DorsaNia.mControl.Lib
