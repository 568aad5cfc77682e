/*
 * Contract for a macro action: an ordered, named record linked to a macro by MacroID that executes
 * its command, then sleeps.
 */
using DorsaNia.mServer.Api;
using DorsaNia.mHome.Api;

namespace DorsaNia.mServer.Lib.Actions
{
	internal interface IAction : IBaseRecord, IWithId, IWithName, IWithOrder, IToXmlStr
	{
		int						MacroID			{ get; set; }
		bool					Enabled			{ get; set; }
		EMacroActionType		ActionType		{ get; }
		string					Command			{ get; set; }
		void					ExecuteAction(object o);
		void					SleepAfterExec(long timeBeforeExec);
	}
}
