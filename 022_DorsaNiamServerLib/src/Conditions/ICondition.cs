/*
 * Contract for a condition tied to a trigger by ID and reference; it evaluates either on its own
 * or for a given device and object, and reports whether it currently holds.
 */
using DorsaNia.mServer.Api;
using DorsaNia.mHome.Api;

namespace DorsaNia.mServer.Lib.Conditions
{
	internal interface ICondition : IWithId, IWithName, IToXmlStr
	{
		int						TriggerID		{ get; set; }
		ITrigger				Trigger			{ get; set; }
		bool					IsTrueNow		{ get; }
		bool					AutoReset		{ get; }
		EConditionBaseClass		ConditionBase	{ get; }
		ETrigConditionType		ConditionType	{ get; }
		string					Condition		{ get; set; }
		void					Evaluate();
		void					Evaluate(AbstractDevice devrec, object o);
		void					DelayBeforeMacroRun();

	}
}
