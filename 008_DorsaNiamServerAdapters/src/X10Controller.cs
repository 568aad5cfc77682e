/*
 * Common base for X10 controllers. ParseX10Command turns a text command such as A5 ON 50 into an
 * X10CommandStruct. SendCommand parses it, logs, resets the controller and hands the struct to the
 * subclass's processTheCommand. Initialize decides between serial and USB from the manager's Port.
 * Received addresses, commands and extended data are reported through three public delegate fields
 * that the manager assigns.
 */
using System;
using DorsaNia.mHome.Api;
using DorsaNia.mServer.Api;
using ActiveHomeScriptLib;
using DorsaNia.mServer.CommLib;


namespace DorsaNia.mServer.Adapters
{
     /// <summary>
     /// X10Controller definition
     /// </summary>
     public abstract class X10Controller : BufferedComm
     {
          protected bool _isSerial;  // Serial comm if one, USB PLX otherwise...
          
          public virtual bool IsSerial
          {
               get { return _isSerial; }
          }

          private AbstractAdapterDriver _manager;
          
          protected AbstractAdapterDriver Manager
          {
               get { return _manager; }
          }

          public delegate void        AsyncAddressReceived( string deviceAddress );
          public delegate void        AsyncCommandReceived( string command, int level );
          public delegate void        AsyncExtendedReceived( byte[] data, int length );

          /// <summary>
          /// These are plain delegate fields rather than events, so a manager can clear them by
          /// assigning null.
          /// </summary>
          public AsyncAddressReceived OnAsynchAddressReceived;
          public AsyncCommandReceived OnAsynchCommandReceived;
          public AsyncExtendedReceived OnAsynchExtendedReceived;

          /// <summary>
          /// Starts as serial; Initialize may switch it to USB.
          /// </summary>
          public X10Controller( AbstractAdapterDriver manager ) : base(manager.DebugLevel)
          {
               _manager = manager;
               _isSerial = true;
          }

          /// <summary>
          /// Received serial bytes are discarded here unless a subclass overrides this method.
          /// </summary>
          protected override void OnRxChar( byte inByte )
          {
          }

          public virtual void Initialize()
          {
               // A port name starting with COM means serial; any other name means USB.
               _isSerial = Manager.Port.StartsWith("COM");
          }

          public virtual bool SupportsX10Ext
          {
               get { return false; }
          }

          protected virtual void ResetController()
          {
          }

          protected abstract bool processTheCommand(X10CommandStruct cmdStruct);
          
          /// <summary>
          /// Returns 0 on success and ushort.MaxValue on any rejection, including parse exceptions,
          /// which are logged rather than thrown. The first token is a house letter A–P with an
          /// optional unit 1–16, stored zero-based. The second token names an X10Functions member,
          /// matched case-insensitively, and later tokens depend on the function. With useExtended
          /// and a dimmable X10EXT device, level commands become EXTCODE with extCode 49 and
          /// extData scaled from 0–100 to 0–63.
          /// </summary>
          public static ushort ParseX10Command(AbstractDevice devrec, string cmdString, ref X10CommandStruct cmdStruct, bool useExtended)
          {
               // Missing tokens make the indexing below throw, and the catch turns that into a
               // rejection.
               string[] aCmd = cmdString.ToUpper().Split(' ');

               try
               {
                    short houseCode = (short)(aCmd[0].ToUpper()[0] - 'A');

                    if (houseCode <= 15 && houseCode >= 0)
                    {
                         cmdStruct.houseIdx = (byte)houseCode;
                         cmdStruct.unitIdx = 0;

                         if (aCmd[0].Length > 1)
                         {
                              // A5 gives unitIdx 4; A17 gives 16, which is outside 0..15 and is
                              // rejected.
                              short uCode = (short)(UInt32.Parse(aCmd[0].Substring(1)) - 1);

                              if (0 <= uCode && uCode <= 15)
                              {
                                   cmdStruct.unitIdx = (byte)uCode;
                              }
                              else
                              {
                                   return ushort.MaxValue;
                              }
                         }

                         cmdStruct.function = (X10Constants.X10Functions)Enum.Parse(typeof(X10Constants.X10Functions), aCmd[1], true);

                         // The function whose numeric value is 0 takes an optional percent, which
                         // defaults to 100 when absent.
                         if ((short)cmdStruct.function == 0)
                         {
                              if (aCmd.Length > 2 && aCmd[2].Length > 0)
                              {
                                   cmdStruct.percent = Byte.Parse(aCmd[2]);

                                   if (useExtended && string.Compare(devrec.DProtocol, "X10EXT") == 0 && devrec.DeviceModule.IsDimmable)
                                   {
                                        // Math.Round rounds halves to even, so 50 gives
                                        // Math.Round(31.5) = 32, and 100 gives 63.
                                        cmdStruct.extData = (byte)Math.Round((0.63 * cmdStruct.percent));
                                        cmdStruct.extCode = 49;
                                        cmdStruct.function = X10Constants.X10Functions.EXTCODE;
                                   }
                              }
                              else
                              {
                                   cmdStruct.percent = 100;
                              }

                              return 0;
                         }
                         else if (cmdStruct.function == X10Constants.X10Functions.BRIGHT || cmdStruct.function == X10Constants.X10Functions.DIM)
                         {
                              if (aCmd.Length > 2 && aCmd[2].Length > 0)
                              {
                                   cmdStruct.percent = Byte.Parse(aCmd[2]);

                                   // Bright and Dim need a step from 1 to 99, and a missing step
                                   // is rejected further down.
                                   if (!(1 <= cmdStruct.percent && cmdStruct.percent <= 99))
                                   {
                                        return ushort.MaxValue;
                                   }

                                   if (useExtended && string.Compare(devrec.DProtocol, "X10EXT") == 0 && devrec.DeviceModule.IsDimmable)
                                   {
                                        double pct;

                                        // Extended mode sends an absolute level, and a negative
                                        // Level counts as 0. A current Level of 40 with BRIGHT 30
                                        // gives 70, so extData is 44. DIM 50 from 40 clamps to 0.
                                        if (cmdStruct.function == X10Constants.X10Functions.BRIGHT)
                                        {
                                             pct = devrec.Level;
                                             if (pct < 0) pct = 0;
                                             pct += cmdStruct.percent;
                                             if (pct > 100) pct = 100;
                                        }
                                        else // Dim
                                        {
                                             pct = devrec.Level - cmdStruct.percent;
                                             if (pct < 0) pct = 0;
                                        }

                                        cmdStruct.extData = (byte)Math.Round((0.63 * pct));
                                        cmdStruct.extCode = 49;
                                        cmdStruct.function = X10Constants.X10Functions.EXTCODE;
                                   }

                                   return 0;
                              }

                              return ushort.MaxValue;
                         }
                         else if (cmdStruct.function == X10Constants.X10Functions.PDIM_1 || cmdStruct.function == X10Constants.X10Functions.PDIM_2)
                         {
                              // An index 1–16 turns these into a specific preset function. PDIM_1
                              // 3 becomes PDIM0 + 2. PDIM_2 3 becomes PDIM0_1 + 2, with its
                              // percent taken from the upper half of dbPDimPercent. Without an
                              // index the function is left unchanged and still accepted.
                              if (aCmd.Length > 2 && aCmd[2].Length > 0)
                              {
                                   byte pdIdx = Byte.Parse(aCmd[2]);

                                   if (!(1 <= pdIdx && pdIdx <= 16)) 
                                   {
                                        // Caught below, so the caller sees a rejection instead of
                                        // this exception.
                                        throw new ArgumentException("Invalid preset dim code");
                                   }

                                   if (cmdStruct.function == X10Constants.X10Functions.PDIM_1)
                                   {
                                        cmdStruct.percent = X10Constants.dbPDimPercent[--pdIdx];
                                        cmdStruct.function = X10Constants.X10Functions.PDIM0 + pdIdx;
                                   }
                                   else
                                   {
                                        cmdStruct.percent = X10Constants.dbPDimPercent[--pdIdx + 16];
                                        cmdStruct.function = X10Constants.X10Functions.PDIM0_1 + pdIdx;
                                   }
                              }

                              return 0;
                         }
                         else if (X10Constants.X10Functions.PDIM0 <= cmdStruct.function && cmdStruct.function <= X10Constants.X10Functions.PDIM0_1 + 15)
                         {
                              // Treats PDIM0 through PDIM0_1 + 15 as one consecutive run and
                              // indexes dbPDimPercent by the offset from PDIM0.
                              cmdStruct.percent = X10Constants.dbPDimPercent[(short)cmdStruct.function - (short)X10Constants.X10Functions.PDIM0];

                              if (useExtended && string.Compare(devrec.DProtocol, "X10EXT") == 0 && devrec.DeviceModule.IsDimmable)
                              {
                                   cmdStruct.extData = (byte)Math.Round((0.63 * cmdStruct.percent));
                                   cmdStruct.extCode = 49;
                                   cmdStruct.function = X10Constants.X10Functions.EXTCODE;
                              }

                              return 0;
                         }
                         else if (cmdStruct.function == X10Constants.X10Functions.EXTCODE)
                         {
                              // EXTCODE needs two more tokens, data then code, both parsed as
                              // bytes. This check reads the module's ProtocolName rather than the
                              // device's DProtocol.
                              if (useExtended && string.Compare(devrec.DeviceModule.ProtocolName, "X10EXT") == 0 && aCmd.Length > 3 && aCmd[2].Length > 0 && aCmd[3].Length > 0)
                              {
                                   cmdStruct.extData = Convert.ToByte(aCmd[2]);
                                   cmdStruct.extCode = Convert.ToByte(aCmd[3]);
                                   return 0;
                              }

                              return ushort.MaxValue;
                         }

                         // Any other recognized function takes no arguments.
                         return 0;
                    }
               }

               catch (Exception XCept)
               {
                    SrvUtil.mServer.LogException("Command parsing errro - " + cmdString, XCept);
               }

               return ushort.MaxValue;
          }

          /// <summary>
          /// Throws ArgumentException when parsing rejects the command; otherwise returns whatever
          /// processTheCommand reports. SupportsX10Ext decides whether the parser may rewrite
          /// dimming to EXTCODE.
          /// </summary>
          public bool SendCommand(AbstractDevice devrec, string theCommand)
          {
               X10CommandStruct cmdStruct = new X10CommandStruct();

               if (ParseX10Command(devrec, theCommand, ref cmdStruct, SupportsX10Ext) == UInt16.MaxValue)
               {
                    throw new ArgumentException(string.Format("Invalid command: [{0}]", theCommand));
               }

               if (DebugLevel >= 3) SrvUtil.mServer.LogDebug(string.Format("Writing command to {0}: {1}", CommPortName, cmdStruct.ToString()));

               // Runs before every send; a subclass's override may do nothing.
               ResetController();

               return processTheCommand(cmdStruct);
          }


     }
}
