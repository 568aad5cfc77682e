/*
 * Builds a trigger condition from an XML element on the unordered base record, reading the owning
 * trigger id, the condition type and the condition text.
 */
using System;
using System.Xml;

namespace DorsaNia.mControl.Lib
{
	public sealed class TriggerCondition: BaseRecordNoOrder
	{
		private int    _trigId;
		private string _condition;
		private mHome.Api.ETrigConditionType _typeName;
		


		public override void Construct(XmlNode node)
		{
		base.Construct(node);

		foreach(XmlNode kid in node.ChildNodes)
			switch(kid.Name)
			{
			case "triggerid":
				this._trigId = int.Parse(kid.InnerText);
				break;
			case "condition-type":
				// Case-insensitive enum lookup; an unknown condition type throws
				// ArgumentException, and TriggerType returns this value.
				this._typeName = (mHome.Api.ETrigConditionType)Enum.Parse(typeof(mHome.Api.ETrigConditionType), kid.InnerText, true);
				break;
			case "condition":
				this._condition = kid.InnerText;
				break;
			} // switch on node type
		} // Construct


		public int TriggerID
		{
		get { return this._trigId; }
		} // TriggerID

		public string Condition
		{
		get { return this._condition; }
		} // Condition

		public mHome.Api.ETrigConditionType TriggerType
		{
		get { return this._typeName; }
		} // TriggerType
	} // TriggerCondition
} // DorsaNia.mControl.Lib
