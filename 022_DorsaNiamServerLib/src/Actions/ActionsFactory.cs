/*
 * Builds the ActionRecord subclass that matches an action type and initialises it with its macro
 * id, enabled flag and command, so that the command is parsed before the action is returned. For
 * DEVICE, the device id in front of the first '|' selects a camera or a switch action according to
 * the device's module class. An unknown type throws UNKNOWN_ACTIONTYPE, and the message shows the
 * value in hexadecimal.
 */
using System;

using DorsaNia.mHome.Api;
using DorsaNia.mServer.Api;


namespace DorsaNia.mServer.Lib.Actions
{
    static class ActionsFactory
    {
        public static IAction CreateAction(EMacroActionType atype, int id, int macId, int order, bool enab, string command)
        {
            ActionRecord ar = null;

            switch (atype)
            {
                case EMacroActionType.DELAY:
                    ar = new DelayActionRecord(id, String.Empty, order);
                    break;
                case EMacroActionType.IR:
                    ar = new IrActionRecord(id, String.Empty, order); 
                    break;
                case EMacroActionType.MACRO:
                    ar = new MacroActionOperation(id, String.Empty, order);
                    break;
                case EMacroActionType.EMAIL:
                    ar = new EmailActionRecord(id, String.Empty, order);
                    break;
                case EMacroActionType.RUNAPP:
                    ar = new RunAppRecord(id, String.Empty, order);
                    break;
                case EMacroActionType.DEVICE:
                    // For "7|ON" this reads 7; a command that has no '|' makes Substring throw
                    // before any record is created.
                    int deviceId = Int32.Parse(command.Substring(0, command.IndexOf('|')));
                    AbstractDevice d = mServerManager.DevicesList[deviceId];
                    if (d != null)
                    {
                        EModuleClass aclass = d.DeviceModule.ModuleClass;

                        if(aclass == EModuleClass.CAMERA)
                            ar = new CameraActionRecord(id, String.Empty, order);
                        else
                            ar = new SwitchActionRecord(id, String.Empty, order);
                    }
                    break;
                default:
                    throw new AuServerException(AuServerError.UNKNOWN_ACTIONTYPE, "Unknown action type 0x" + ((uint)atype).ToString("X"));
            }

            // Init runs the subclass ParseCommand, so a bad command comes back as a disabled
            // action rather than as an exception.
            ar.Init(macId, enab, command);
            return ar;
        }
    }
}
