/*
 * Builds one macro action from an XML element: after the base record's shared fields, children
 * give the owning macro id, the enabled flag, the action type and the command text.
 */
using System;
using System.Xml;

namespace DorsaNia.mControl.Lib
{
	public sealed class MacroAction: BaseRecord
	{
		private int _macroId;
		private bool _enabled;
		private string _command;
		private mHome.Api.EMacroActionType _atype;
		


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
			case "action-type":
				// The action type is matched to an EMacroActionType member ignoring case; an
				// unknown name throws ArgumentException.
				this._atype = (mHome.Api.EMacroActionType)Enum.Parse(typeof(mHome.Api.EMacroActionType), kid.InnerText, true);
				break;
			case "command":
				this._command = kid.InnerText;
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

		public string Command
		{
		get { return this._command; }
		} // Command

		public mHome.Api.EMacroActionType ActionType
		{
		get { return this._atype; }
		} // ActionType
	} // MacroAction
} // DorsaNia.mControl.Lib
