/*
 * Contract for a trigger: an ordered record linked to a macro that owns a list of conditions, adds
 * and removes them, and checks all of them given one condition.
 */
using System.Collections.Generic;
using DorsaNia.mServer.Api;
using DorsaNia.mServer.Lib.Conditions;
using DorsaNia.mHome.Api;

namespace DorsaNia.mServer.Lib.Conditions
{
	internal interface ITrigger : IBaseRecord, IWithId, IWithName, IWithOrder, IToXmlStr
	{
		int						MacroID			{ get; set; }
		MacroRecord				Macro			{ get; }
		bool					Enabled			{ get; set; }
		void					CheckAllConditions(ICondition cond);
		void					AddCondition(ICondition condition);
		void					RemoveCondition(ICondition condition);
		int						RemoveAllConditions();
		IList<ICondition>		Conditions		{ get; }
	}
}
