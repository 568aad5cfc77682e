using DorsaNia.mHome.Api;

namespace DorsaNia.mControlEditor
{
    public static class ActionPanelFactory
    {
        /// <summary>
        /// Returns a new hidden panel for the given action type. Any value not listed gives null,
        /// so callers must check the result before using it.
        /// </summary>
        public static ActionTypePanel CreatePanel (EMacroActionType actype)
        {
            ActionTypePanel panel = null;
            
            switch (actype)
            {
                case EMacroActionType.maction_delay:
                    panel = new DelayActionPanel();
                    break;
                case EMacroActionType.maction_device:
                    panel = new DeviceActionPanel();
                    break;
                case EMacroActionType.maction_email:
                    panel = new EmailActionPanel();
                    break;
                case EMacroActionType.maction_ir:
                    panel = new IrActionPanel();
                    break;
                case EMacroActionType.maction_macro:
                    panel = new MacroActionPanel();
                    break;
                case EMacroActionType.maction_runApp:
                    panel = new RunAppActionPanel();
                    break;
            }                        
            return panel;
        }
    }
}
