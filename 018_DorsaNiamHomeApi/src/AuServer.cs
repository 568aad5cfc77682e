using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Net.Security;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Lifetime;
using System.Runtime.CompilerServices;
using System.Security.Permissions;

namespace DorsaNia.mHome.Api
{
    /// <summary>
    /// Error codes reported by the server.
    /// </summary>
    public enum AuServerError
    {
        /// <summary>
        /// Every code carries 0x0001 in its high word. The third byte groups them: 0x00 general,
        /// 0x01 unknown types, 0x02 macros, 0x03 protection.
        /// </summary>
        AUSERVER_BASER_ERROR    = 0x00010000,
        AUSERVER_NOT_STARTED    = 0x00010001,
        AUSERVER_SER_TIMEOUT    = 0x00010002,
        AUSERVER_USB_NOTFOUND   = 0x00010003,
        AUSERVER_EVENT_FMTERR   = 0x00010004,
        AUSERVER_NOT_MCE2005    = 0x00010005,
        AUSERVER_NO_PARAMETER   = 0x00010006,
        FAIL_DBNOTFOUND         = 0x00010007,
        FAIL_DBLOAD             = 0x00010008,
        FAIL_DBUPDATE           = 0x00010009,
        PLUGIN_EXCEPTION        = 0x0001000A,
        INVALID_PARAMETER       = 0x0001000B,
        MISSING_PARAMETER       = 0x0001000C,
        MUST_OVERRIDE           = 0x0001000D,
        INVALID_CALL            = 0x0001000E,
        NOT_INITIALIZED         = 0x0001000F,
        NOT_SUPPORTED           = 0x00010010,
        MISSING_FILE            = 0x00010011,
        USER_ALREADY_XIST       = 0x00010012,
        USER_NOT_FOUND          = 0x00010013,
        NO_ACCESS_RIGHTS        = 0x00010014,
        INVALID_ADDRESS         = 0x00010015,

        UNKNOWN_COMMAND         = 0x00010100,
        UNKNOWN_TRIGSRC         = 0x00010101,
        UNKNOWN_ACTIONTYPE      = 0x00010102,

        MACRO_NOT_READY         = 0x00010201,
        MACRO_ALREADY_RUNNING   = 0x00010202,
        MACRO_ALREADY_LOADED    = 0x00010203,

        /// <summary>
        /// PROTECTION_OK is defined in the error range but reports success.
        /// </summary>
        PROTECTION_OK           = 0x00010301,
        PROTECTION_NOK          = 0x00010302,
        PROTECTION_NO_LIC_FILE  = 0x00010303,
        PROTECTION_MDL_INVALID  = 0x00010304,
        PROTECTION_LIC_EXPIRED  = 0x00010305,
        PROTECTION_LIC_TMPERED  = 0x00010306,
        PROTECTION_WRONG_TAG    = 0x00010307,
        PROTECTION_DATE_CHANGE  = 0x00010308,
        PROTECTION_WEBACT_FAIL  = 0x00010309,
        PROTECTION_WEBDEACT_FAIL = 0x0001030A,
        /// <summary>
        /// Not an error for the caller of protCheck: the server runs unlicensed; the extra code holds the remaining days.
        /// </summary>
        UnlicensedMode          = 0x0001030B,
    }

    /// <summary>
    /// Interface to the mHome server.
    /// </summary>
    public interface IAuServer
    {
        //************************************************************************
        #region Basic methods

        /// <summary>
        /// Ping server
        /// </summary>
        /// <returns>bool: true if server is running.</returns>
        bool Ping(string machineName);
        /// <summary>
        /// Server version
        /// </summary>
        /// <returns>string: Version string.</returns>
        string GetVersion();
        /// <summary>
        /// Retrieves the build number (similar to verison patch number, but automatic)
        /// </summary>
        /// <returns></returns>
        int GetBuildNumber();
        /// <summary>
        /// Raw XML data from the server; to be used mainly for debugging purposes.
        /// </summary>
        /// <returns>string: XML data.</returns>
        string GetXmlDataSet();
        /// <summary>
        /// Send custom command (frame) to the device.
        /// </summary>
        /// <param name="devId">Device ID to send the message</param>
        /// <param name="command">Command or ASCII string; server ensures protocol protocol compatibility.</param>
        void SendCommand(int devId, string command);
        /// <summary>
        /// Run the macro with the specified ID.
        /// </summary>
        /// <param name="macroId">Macro unique ID.</param>
        /// <returns>bool: true if the operation was successfull.</returns>
        bool RunMacro(int macroId);
        /// <summary>
        /// Pause the specific macro and prevent further running until resumed.
        /// </summary>
        /// <param name="macroId">Macro Id to be paused.</param>
        bool PauseMacro(int macroId);
        /// <summary>
        /// Stop the macro.
        /// </summary>
        /// <param name="macroId">The ID of the macro to be stopped.</param>
        /// <returns></returns>
        bool StopMacro(int macroId);
        /// <summary>
        /// Send message event to the server.
        /// </summary>
        /// <param name="msg">The VMsg is sent in the IDataObject.</param>
        void MessageToServer(AuServerEventMsg msg);
        #endregion

        //************************************************************************
        #region Database operations: Add/Update/Delete Zone/Device/Trigger/Action/Commands/Config

        #region Zone

        /// <summary>
        /// Add a new Zone with the given name (returns the new ID)
        /// </summary>
        int AddZone(string name);
        //
        /// <summary>
        /// Update the zone record referred to by the first parameter. The name
        /// is a new name of the zone; return the zone id or error code.
        /// </summary>
        int UpdateZone(int zoneId, string name);
        //
        /// <summary>
        /// Delete the zone record in the database given its unique ID. 
        /// </summary>
        int DeleteZone(int zoneId);
        /// <summary>
        /// Rearranges the order of zones according to the instance ids string passed in
        /// </summary>
        /// <param name="orderingStr">String in the form: "z1,z4,z2,z3"</param>
        /// <returns></returns>
        bool SaveZoneOrder(string orderingStr);
        #endregion

        #region Device

        //
        int AddDevice(string name, string address, string module, string image, int zoneId, 
                    string adapter, string protocol, string notify, string options);

        /// <summary>
        /// Update the device record in the database. All parameters are new values
        /// for the device attributes.
        /// </summary>
        /// <param name="deviceId">The id of the device to update.</param>
        /// <param name="name">The new name of the device.</param>
        /// <param name="zoneId">New zone id.</param>
        /// <param name="image">New image file name.</param>
        /// <returns></returns>
        int UpdateDevice(int deviceId, string name, string address, string module, string image, int zoneId,
                    string adapter, string protocol, string notify, string options);

        /// <summary>
        /// Delete device from the database, its status and its associations with the
        /// conditions, triggers, and actions given its device id.
        /// </summary>
        /// <param name="deviceId">The id of the device to delete.</param>
        /// <returns></returns>
        int DeleteDevice(int deviceId);
        /// <summary>
        /// Rearranges the order of a zone devices according to the instance ids string passed in
        /// </summary>
        /// <param name="zoneId">Zone ID to order</param>
        /// <param name="orderingStr">String in the form: "d1,d4,d2,d3"</param>
        /// <returns></returns>
        bool SaveDeviceOrder(int zoneId, string orderingStr);
        /// <summary>
        /// Rearranges the order of a zone devices according to the instance ids string passed in
        /// </summary>
        /// <param name="deviceId">Device ID to move</param>
        /// <param name="newZoneId">New zone ID</param>
        /// <returns></returns>
        bool MoveDeviceToNewZone(int deviceId, int newZoneId);
        #endregion

        #region Macro
        /// <summary>
        /// Create a new macro and assigns a zone and icon to it.
        /// </summary>
        int AddMacro(string name, int zoneId, string image, bool manual);
        //
        /// <summary>
        /// Update number of macro's attributes; id is the primary key to the DB.
        /// </summary>
        int UpdateMacro(int macroId, string name, int zoneId, string image, bool manual);
        //
        /// <summary>
        /// Delete macro from the database, its triggers and actions.
        /// </summary>
        int DeleteMacro(int macroId);
        /// <summary>
        /// Enables or disables all macros in the list.
        /// </summary>
        /// <param name="macroIdsstr">xml items are ids of macros to be changed"</param>
        /// <param name="enab">"true" if to enable; false for disable</param>
        /// <param name="orderingStr">Ordering string of ids from the top of the list; nil to bypass.</param>
        bool SaveMacroEnab(string macrosIds, string enab, string orderingStr);
        #endregion

        #region Trigger
        //
        /// <summary>
        /// Create a new or update trigger within a given macro (passing 1 as macroId).
        /// </summary>
        int AddTrigger(string name, int macroId);
        //
        /// <summary>
        /// Update number of trigger's attributes.
        /// </summary>
        int UpdateTrigger(int trigId, string name, int macroId);
        //
        /// <summary>
        /// Delete trigger from the database, its conditions, and all actions. 
        /// </summary>
        int DeleteTrigger(int trigId);
        /// <summary>
        /// Reorders and toggles (enab/disable) all triggers in the list for a macro.
        /// </summary>
        /// <param name="macroId">Macro ID in which to reorder triggers</param>
        /// <param name="trigIds">XML items with ids, </param>
        /// <param name="enab">"true" if to enable; false for disable</param>
        /// <param name="orderingStr">Ordering string of ids from the top of the list; nil to bypass.</param>
        bool SaveTriggerOrder(int macroId, string trigIds, string enab, string orderingStr);
        #endregion

        #region Condition
        /// <summary>
        /// Add condition of a pre-defined type for the specific trigger
        /// </summary>
        /// <param name="condType">Type of condition, e.g. ETrigConditionType</param>
        /// <param name="trigId">Id of trigger that owns this condition</param>
        /// <param name="condExpr">Condition expression indigenous to the given type</param>
        /// <returns></returns>
        int AddCondition(string condType, int trigId, string condExpr);

        /// <summary>
        /// Update number of condition's attributes which may be device status changes.
        /// </summary>
        int UpdateCondition(int condId, string condType, int trigId, string condExpr);
        //
        /// <summary>
        /// Delete device status from the database and its condition associations given
        /// its unique device - status id.
        /// </summary>
        int DeleteCondition(int condId);
        #endregion

        #region Action
        //
        /// <summary>
        /// Create new action of a pre-defined type within a given macro.
        /// </summary>
        int AddAction(string type, int macroId, string command);
        //
        /// <summary>
        /// Update number of action's attributes.
        /// </summary>
        int UpdateAction(int actionId, string type, int macroId, string command);
        //
        /// <summary>
        /// Delete action from the database and its action asociations given its unique action id. 
        /// </summary>
        int DeleteAction(int actionId);
        /// <summary>
        /// Reorders and toggles (enab/disable) all actions in the list for a macro.
        /// </summary>
        /// <param name="macroId">Macro ID in which to reorder triggers</param>
        /// <param name="actionsIds">XML items with ids, </param>
        /// <param name="enab">"true" if to enable; false for disable</param>
        /// <param name="orderingStr">Ordering string of ids from the top of the list; nil to bypass.</param>
        bool SaveActionOrder(int macroId, string actionsIds, string enab, string orderingStr);

        #endregion

        #region Command or TrigMessage
        /// <summary>
        /// Create a record that's associated with trigger or action generic item
        /// </summary>
        /// <param name="name">Name of menu command or trig message</param>
        /// <param name="ofType">Type of command; see ECmdRecType (Trigger or Action types)</param>
        /// <param name="typeName">Command type name</param>
        /// <param name="command">Command string (frame)</param>
        /// <returns></returns>
        int AddCommand(string name, char ofType, string typeName, string command);

        /// <summary>
        /// Update command/command name in the commands table.
        /// </summary>
        /// <param name="cmdId">Command Id</param>
        /// <param name="name">Command name to be displayed in the system menu</param>
        /// <param name="ofType">Command type; e.g. ECmdRecType.Commands/ECmdRecType.Messages</param>
        /// <param name="typeName">type name which is either module name or TRIGGER/ACTION literal</param>
        /// <param name="command">Session data for trigger or action</param>
        /// <returns></returns>
        int UpdateCommand(int cmdId, string name, char ofType, string typeName, string command);
        /// <summary>
        /// Delete the command record from the database--this may break an association
        /// which will be deleted.
        /// </summary>
        int DeleteCommand(int cmdId);
        #endregion

        #region Configuration
        //
        /// <summary>
        /// Adds a configuration group.
        /// </summary>
        /// <param name="title">Title of the group.</param>
        /// <param name="description">Descriptive text about the group.</param>
        /// <param name="visible">If true the group will appear in the UI.</param>
        int AddConfigGroup(string title, string description, bool visible);
        //
        /// <summary>
        /// Adds a configuration item to a given group index.
        /// </summary>
        /// <param name="groupId">The index of the config group for the item.</param>
        /// <param name="accessRight">Security level needed to change the value. 
        /// This must match the user's access right.</param>
        /// <param name="dataType">"L" For long, "T" for text, "B" for bool.</param>
        /// <param name="title">User display string for the config item.</param>
        /// <param name="key">Unique lookup parameter for ID.</param>
        /// <param name="val">Value with which to initialize.</param>
        /// <param name="description">Text description of config item.</param>
        /// <param name="selectList">Selection list, e.x: "Off=0|On=1|Auto=2"</param>
        int AddConfigItem(int groupId, char accessRight, char dataType, string title,
                    string key, string val, string description, string selectList);
        //
        /// <summary>
        /// Sets the value of a configuration item. WARNING: the value is trusted, make sure it is 
        /// acceptable to the server.
        /// </summary>
        /// <param name="key">Parameter used for lookup; item must be defined first through AddConfigItem.</param>
        /// <param name="val">New value for the item.</param>
        bool SetConfigItemValue(int groupId, string key, string val);
        #endregion

        #endregion

        //************************************************************************
        #region Database operations: Query and validate data from database
        /// <summary>
        /// Check the that device is not used in an action, or trigger-condition.
        /// </summary>
        /// <param name="zoneId">zone id with devices to check</param>
        /// <returns>bool: true if no associations found.</returns>
        bool IsDeleteZoneAllowed(int zoneId);
        /// <summary>
        /// Check the that device is not used in an action, or trigger-condition, or scheduled; 
        /// also protects camera motd.
        /// </summary>
        /// <param name="devId">device id to check for occurance of an action, condition, or schedule</param>
        /// <returns>bool: true if no associations found.</returns>
        bool IsDeleteDeviceAllowed(int deviceId);
        /// <summary>
        /// Make sure the IrCode is not used otherwise 
        /// </summary>
        /// <param name="iRcode">Code to verify</param>
        /// <returns></returns>
        bool IsDeleteCommandAllowed(int cmdId);

        #endregion

        //************************************************************************
        #region Device-specific methods: Learning and enrollment

        /// <summary>
        /// Puts the IRLealer physical device into learning mode.
        /// </summary>
        /// <param name="deviceId">The instance ID ID of the ir learner device.</param>
        bool StartIrLearning(int deviceId);
        /// <summary>
        /// Ends the learning mode for the  IR learner - make sure
        /// to always call this after closing the learning dialog.
        /// </summary>
        /// <param name="deviceId">The ID of the ir learner device.</param>
        bool StopIrLearning(int deviceId);
        //
        /// <summary>
        /// Send the IR code to pysical IR Blaster device for testing.
        /// </summary>
        /// <param name="deviceId">The ID of the IR Blaster device.</param>
        /// <param name="ccfCode">The IR code string to test.</param>
        bool TestIrCode(int deviceId, string ccfCode);

        /// <summary>
        /// Puts the system in device enrollment mode; the adapter does that which
        /// depends on its nature. Once any device on any adapter enters this mode,
        /// the Enroll(id) event is generated for the corresponding device when found, 
        /// for further processing. Echo the adapter OnEnroll() return code to the
        /// adapter before exiting from this macro call.
        /// </summary>
        /// <param name="baseAdapterName">The base name of the adapter</param>
        /// <returns></returns>
        void BeginDeviceEnrollment(string baseDriverName);
        /// <summary>
        /// Cancels the device enrollment mode.
        /// </summary>
        /// <param name="baseAdapterName">The base name of the adapter</param>
        /// <returns></returns>
        void AbortDeviceEnrollment(string baseDriverName);
        /// <summary>
        /// Puts the system in device UnEnrollment mode; the adapter does that which
        /// depends on its nature. Once any device on any adapter enters this mode,
        /// the Enroll(id) event is generated for the corresponding device when found, 
        /// for further processing. Echo the adapter OnEnroll() return code to the
        /// adapter before exiting from this macro call.
        /// </summary>
        /// <param name="baseAdapterName">The base name of the adapter</param>
        /// <returns></returns>
        void BeginDeviceUnenrollment(string baseDriverName);
        /// <summary>
        /// Cancels the device unenrollment mode.
        /// </summary>
        /// <param name="baseAdapterName">The base name of the adapter</param>
        /// <returns></returns>
        void AbortDeviceUnenrollment(string baseDriverName);
        #endregion

        //************************************************************************
        #region Device-specific methods: camera management

        /// <summary>
        /// Gets the list of all files under the camera(s) hHes dir. 
        /// </summary>
        /// <param name="cameraAdapterName">The base name of the camera adapter</param>
        /// <param name="withinHours">Time span (within the latest x hours) of interest to calculate files at.
        /// -1 to negate the time for the whole files list.</param>
        /// <returns></returns>
        string[] GetCamFilesList(string adapterBaseName, int withinHours, string imgTypeStr);

        /// <summary>
        /// Deletes the list of all files under the camera(s) hHes dir. 
        /// </summary>
        /// <param name="cameraAdapterName">The base name of the camera adapter</param>
        /// <param name="files2Delete">List of files with full expanded path name to delete.</param>
        void DeleteCamFiles(string adapterBaseName, string[] filesToDelete); 
        #endregion


        #region messaging between threads
        /// <summary>
        /// Calling this method pauses all messaging to/form the client/host; this allows the host to perform
        /// batch operations without getting the event shot by event on the modifications. 
        /// One EndMultiUpdateProc() must be used at the end of all the database changes to free the
        /// host from the event available hold.
        /// </summary>
        void BeginMultiUpdateProcess();
        /// <summary>
        /// Must be paired with each BeginMultiUpdateProcess; otherwise, as documented above, events
        /// to clients stay on hold.
        /// </summary>
        void EndMultiUpdateProcess();
        #endregion

    }//eof interface AuServer

    #region These are all the server event callbacks
    /// <summary>
    /// Message delegate for use by the server and the client.
    /// </summary>
    public delegate void MessageArrivedHandler(AuServerEventMsg msg);

    /// <summary>
    /// Interface implemented by the client to receive broadcast events.
    /// </summary>
    public interface IBroadcaster
    {
        /// <summary>
        /// Sends this instance of AUServerEvent to the server's broadcast 
        /// wrapper; see the interface IAuServer. The broadcaster object may 
        /// be a remote object proxy so passing transparently.
        /// </summary>
        /// <param name="args">AuServerEventMsg an instance of this class. </param>
        void BroadcastMessage(AuServerEventMsg args);
        /// <summary>
        /// Gets or sets the MessageArrived event handler.
        /// </summary>
        event MessageArrivedHandler MessageArrived;
    }

    /// <summary>
    /// A server event marshaller (a proxy to a deserialized object of this type).
    /// </summary>
    public sealed class BroadcastEventWrapper : MarshalByRefObject
    {
        // This method receives events from the client and broadcasts them
        // to interested clients

        // These delegates hold the clients' callback methods
        private event MessageArrivedHandler MessageArrivedLocally;

        /// <summary>
        /// The single handler given here is the only subscriber; nothing else adds to the event.
        /// </summary>
        public BroadcastEventWrapper(MessageArrivedHandler handler)
        {
            MessageArrivedLocally = handler;
        }

        /// <summary>
        /// LinkDemand requires direct callers to hold the Infrastructure permission, as remoting
        /// infrastructure does.
        /// </summary>
        [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.Infrastructure)]
        //-----------------------------------------------------------------
        /// <summary>
        /// This method receives local events (possibly through a proxy,
        /// marshalled by value).
        /// </summary>
        /// <param name="msg">The event arguments deserialized object (a copy of the one fired on the client side).</param>
        public void LocallyHandleMessageArrived(AuServerEventMsg msg)
        {
            // Pass the data to all interested clients
            if (MessageArrivedLocally != null)
            {
                // Overwrites the sender's timestamp, so EventTime is the delivery time. Under
                // remoting, msg is the deserialized copy.
                msg.UpdateEventTime(); // change time to when it was delivered to a client
                MessageArrivedLocally(msg);
            }
        }
        //-----------------------------------------------------------------

        // Give this MarshalByRefObject-derived type an infinite lifetime
        public override object InitializeLifetimeService() { return null; }
    }
    #endregion
}//namespace DorsaNia.mHome.Api
