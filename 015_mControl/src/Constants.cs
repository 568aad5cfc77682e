namespace mControl
{
    /// <summary>Lists all the constant that will be used in the addin</summary>
    public sealed class Constants
    {
        /// <summary>XML File path for the main screen</summary>
        public const string XMLDOCPATH = @"C:\test.xml";

        #region Zone Constants
        /// <summary>Contains all the path values for the XML attributes for a Zone</summary>
        public sealed class Zone
        {
            /// <summary>id</summary>
            public const string ID = "id";
            /// <summary>name</summary>
            public const string NAME = "name";
            /// <summary>order</summary>
            public const string ORDER = "order";
            /// <summary>path in the XML file</summary>
            public const string XMLPATH = "/mControlDatabase/Zones/Zone";
        }
        #endregion

        #region Device Constants
        /// <summary>Contains all the key names for the XML attributes for a Device</summary>
        public sealed class Device
        {
            /// <summary>name</summary>
            public const string NAME = "name"; 
            /// <summary>Mapped to id in the XML file</summary>
            public const string ID = "id"; 
            /// <summary>Zone ID</summary>
            public const string ZONEID = "zoneid";
            /// <summary>Order when list device in a zone</summary>
            public const string ORDER = "order";
            /// <summary>Device image</summary>
            public const string IMAGE = "devimg";
            /// <summary>Status of the device</summary>
            public const string STATUS = "status";
            /// <summary>The module</summary>
            public const string MODULE = "module"; 
            /// <summary>The address of the device</summary>
            public const string ADDRESS = "address";
            /// <summary>Protocol from the module</summary>
            public const string PROTOCOL = "dprotocol";
            /// <summary>Adapter from the module</summary>
            public const string ADAPTER = "adapter";
            /// <summary>Adapter Protocol from the module</summary>
            public const string ADAPTERPROTOCOL = "aprotocol";
            /// <summary>Current settings of the device</summary>
            public const string OPTIONS = "options";
            /// <summary>Notification settings</summary>
            public const string NOTIFY = "notifyflags";
            /// <summary>Determine if the device is visible</summary>
            public const string VISIBLE = "visible";
            /// <summary>path in the XML file</summary>
            public const string XMLPATH = "/mControlDatabase/Devices/Device";
        }
        #endregion

        #region Module Constants
        /// <summary>Contains all the key names for the XML attributes for a Module</summary>
        public sealed class Module
        {
            /// <summary>Base of the module</summary>
            public const string BASE = "base";
            /// <summary>Used to map the device page</summary>
            public const string CLASS = "class";
            /// <summary>path in the XML file</summary>
            public const string XMLPATH = "/mControlDatabase/Modules/module";
        }
        #endregion

        #region Macro Constants
        /// <summary>Contains all the key names for the XML attributes for a Macro</summary>
        public sealed class Macro
        {
            /// <summary>name</summary>
            public const string NAME = "name";
            /// <summary>Mapped to id in the XML file</summary>
            public const string ID = "id";
            /// <summary>Zone ID</summary>
            public const string ZONEID = "zoneid";
            /// <summary>Order when list device in a zone</summary>
            public const string ORDER = "order";
            /// <summary>Device image</summary>
            public const string IMAGE = "devimg";
            /// <summary>Mapped to manual in the XML file</summary>
            public const string MANUAL = "manual";
            /// <summary>ENABLED</summary>
            public const string ENABLED = "enabled";
            /// <summary>
            /// Unlike the other Macro constants, this attribute name carries no doc comment.
            /// </summary>
            public const string PRIORITY = "priority";
            /// <summary>Status of the macro type</summary>
            public const string STATUS = "status";
            /// <summary>path in the XML file</summary>
            public const string XMLPATH = "/mControlDatabase/Macros/Macro";
        }
        #endregion
    }
}
