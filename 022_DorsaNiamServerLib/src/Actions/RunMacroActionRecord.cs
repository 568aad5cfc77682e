/*
 * Runs a configured macro as an action. ParseCommand turns the Command text into a macro id and
 * resolves it from the server's macro list, and ExecuteAction and Name then use that resolved
 * macro, so parsing has to happen before either is used.
 */
#region Includes

using System;
using DorsaNia.mServer.Api;
using DorsaNia.mHome.Api;

#endregion

namespace DorsaNia.mServer.Lib.Actions
{
    internal class RunMacroActionRecord : ActionRecord
    {
        //-------------------------------------------------------------------------
        //
        //-------------------------------------------------------------------------
        #region Construction & Destruciton

        public RunMacroActionRecord(int id, string name, int order) : base(id, name, order)
        {
        }

        #endregion

        //-------------------------------------------------------------------------
        //
        //-------------------------------------------------------------------------
        #region ActionRecord Overrides

        public override EMacroActionType ActionType => EMacroActionType.MACRO;

        public override void ExecuteAction(object o)
        {
            // Runs the macro parsed from Command, tagged as started by the built-in macro-action
            // trigger.
            _macro.ExecMacroOperation(EMacroOperation.RUN, mServerManager.TriggersList[SrvUtil.DEFAULT_MACROACTION_TRIGGER]);
        }

        protected override void ParseCommand()
        {
            try
            {
                // Command must be a plain decimal integer; text such as "12a" makes Convert throw,
                // and the catch below reports it the same way as an unknown id.
                var macroId = Convert.ToInt32(Command);
                if (!mServerManager.MacrosList.ContainsKey(macroId))
                {
                    throw new ArgumentException($"The specified macro doesn't exist (macroId={Command})");
                }
                // The as-cast leaves _macro null when the stored entry is not a MacroRecord.
                _macro = mServerManager.MacrosList[macroId] as MacroRecord;
            }
            catch (Exception ex)
            {
                ParsingError(ex);
            }
        }

        /// <summary>
        /// Built from the resolved macro, e.g. "Macro - Evening" for a macro named Evening.
        /// </summary>
        public override string Name => $"Macro - {_macro.Name}";

        #endregion

        //-------------------------------------------------------------------------
        //
        //-------------------------------------------------------------------------
        MacroRecord _macro;
    }
}
