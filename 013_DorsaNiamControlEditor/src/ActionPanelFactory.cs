/*
 * Maps a macro action type to a new instance of the matching ActionTypePanel subclass. Each call
 * builds a fresh panel.
 */
using DorsaNia.mHome.Api;

namespace DorsaNia.mControlEditor
{
    public static class ActionPanelFactory
    {
        /// <summary>
        /// Six action types are handled, each with its own panel class. Any other value leaves
        /// panel null, so callers must check the result before showing or wiring it.
        /// </summary>
        public static ActionTypePanel CreatePanel (EMacroActionType actype)
        {
            ActionTypePanel panel = null;
            
            switch (actype)
            {
                case EMacroActionType.DELAY:
                    panel = new DelayActionPanel();
                    break;
                case EMacroActionType.DEVICE:
                    panel = new DeviceActionPanel();
                    break;
                case EMacroActionType.EMAIL:
                    panel = new EmailActionPanel();
                    break;
                case EMacroActionType.IR:
                    panel = new IrActionPanel();
                    break;
                case EMacroActionType.MACRO:
                    panel = new MacroActionPanel();
                    break;
                case EMacroActionType.RUNAPP:
                    panel = new RunAppActionPanel();
                    break;
            }                        
            return panel;
        }
    }
}
