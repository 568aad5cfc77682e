/*
 * Declares the state of a Windows Forms editor window, split across a partial class. It holds
 * string and integer constants, one detail panel per kind of entry, an XML document with a
 * namespace manager, a DataSet with tables for zones, devices, commands, macros, triggers, actions
 * and conditions, the form's controls, and boolean flags for validation and connection. No method
 * appears here, so every field keeps its language default (null, false or zero) until code
 * elsewhere in the class assigns it.
 */
using System;
using System.Data;
using System.Drawing.Imaging;
using System.ComponentModel;
using System.Windows.Forms;
using Encompass = System.Collections.Specialized;
using DorsaNia.mControl.Lib;

namespace DorsaNia.mControlEditor
{
      public partial class mControlEditor : System.Windows.Forms.Form
      {
            #region Non-designer constructs

            #region Constants
            /// <summary>
            /// These are text constants for the entry kinds the editor handles and for the id, name
            /// and order attributes. Keeping each string in one place means a rename is made once
            /// instead of at every comparison.
            /// </summary>
            private const string ZONE = "Zone";
            private const string ZONES = "Zones";
            private const string DEVICE = "Device";
            /// <summary>
            /// The value is "IPCAMDRV", not the word "Camera", so any comparison made through
            /// CAMERA matches only that exact text.
            /// </summary>
            private const string CAMERA = "IPCAMDRV";
            private const string MACROS = "Macros";
            private const string MACRO = "Macro";
            private const string ACTION = "Action";
            private const string ACTIONS = "Actions";
            private const string TRIGGERS = "Triggers";
            private const string TRIGGER = "Trigger";
            private const string CONDITIONS = "Conditions";
            private const string CONDITION = "Condition";
            private const string ID = "id";
            private const string NAME = "name";
            private const string ORDER = "order";
            /// <summary>
            /// This is the four-character string "null", not a null reference, so a test against
            /// NULL is a string comparison and does not catch a null value.
            /// </summary>
            private const string NULL = "null";
            /// <summary>
            /// Tab positions are plain indexes into the tab control's page order, and no constant
            /// exists for index 2. Moving or inserting a page changes which page each index
            /// reaches.
            /// </summary>
            private const int ZONES_TAB_INDEX = 0;
            private const int MACROS_TAB_INDEX = 1;
            private const int DEVICE_TRIGGER_TAB_INDEX = 3;
            /// <summary>
            /// ZERO is the integer 0 under a name.
            /// </summary>
            private const int ZERO = 0;
            #endregion

            #region Private Members
            /// <summary>
            /// Sunset and sunrise are held as strings rather than as DateTime values, so any
            /// arithmetic or comparison on them needs a parse first.
            /// </summary>
            private string SunsetTime;
            private string SunriseTime;
            /// <summary>
            /// Both arrays are null until assigned, so reading them before then throws.
            /// </summary>
            private string[] MCETriggers;
            private string[] MCEActions;
            /// <summary>
            /// There is one detail panel per kind of entry. All are null until constructed, so code
            /// that shows a panel must create it first.
            /// </summary>
            private PanelZone pnlZone;
            private PanelCamera pnlCamera;
            private PanelDevice pnlDevice;
            private PanelMacro pnlMacro;
            private PanelTrigger pnlTrigger;
            private PanelCondition pnlCondition;
            private PanelAction pnlAction;
            /// <summary>
            /// The server API object stays null until set. The _connected flag below starts false,
            /// matching that empty start.
            /// </summary>
            private mServerAPI _mServer;
            #endregion

            #endregion

            #region Designer fields

            /// <summary>
            /// XmlDataDocument keeps an XML view and a DataSet view of the same data in sync, so
            /// edits made through either one show in the other.
            /// </summary>
            private System.Xml.XmlDataDocument _xmlDoc;
            /// <summary>
            /// A namespace manager supplies the prefix-to-namespace map that XPath queries need
            /// when the XML uses namespaces.
            /// </summary>
            private System.Xml.XmlNamespaceManager _nsmgr;
            private IContainer components;
            private Button btDeleteCondition;
            private ComboBox cbDimBrightBy;
            private ComboBox cbPresetOn;
            private ComboBox cbRampRate;
            private CustomDataGridTextBoxColumn cdcZone;
            private Grid dgZones;
            private Grid dgMacros;
            /// <summary>
            /// All of the DataTable and DataColumn fields below are members of this DataSet. The
            /// column fields are named by table prefix (act_, cond_, dev_, ir_, mac_, trig_).
            /// </summary>
            private DataSet _dsXML;
            private DataTable ActionsTbl;
            private DataTable CommandTbl;
            private DataTable Conditions;
            private DataTable DevicesTbl;
            private DataTable MacrosTbl;
            private DataTable TriggersTbl;
            private DataTable ZonesTbl;
            private DataColumn act_actionType;
            private DataColumn act_command;
            private DataColumn act_enabled;
            private DataColumn act_id;
            private DataColumn act_macroid;
            private DataColumn act_name;
            private DataColumn act_order;
            private DataColumn adapter;
            private DataColumn address;
            private DataColumn cond_ctext;
            private DataColumn cond_id;
            private DataColumn cond_name;
            private DataColumn cond_trigid;
            private DataColumn cond_type;
            private DataColumn dev_id;
            private DataColumn dev_zoneid;
            private DataColumn dev_img;
            private DataColumn dprotocol;
            private DataColumn ir_code;
            private DataColumn ir_id;
            private DataColumn ir_name;
            private DataColumn ir_order;
            private DataColumn ir_trigger;
            private DataColumn mac_enabled;
            private DataColumn mac_id;
            private DataColumn mac_name;
            private DataColumn mac_order;
            private DataColumn mac_status;
            private DataColumn mac_triggers;
            private DataColumn mac_zoneid;
            private DataColumn module;
            private DataColumn name;
            private DataColumn notifyflags;
            private DataColumn options;
            private DataColumn order;
            private DataColumn status;
            private DataColumn trig_enabled;
            private DataColumn trig_id;
            private DataColumn trig_macid;
            private DataColumn trig_name;
            private DataColumn trig_order;
            private DataColumn visible;
            private DataColumn zone_id;
            private DataColumn zones_order;
            private DataColumn zones_name;
            /// <summary>
            /// Each table style binds grid columns to one DataTable through its mapping name. A
            /// style whose mapping name matches no table has no effect on the grid.
            /// </summary>
            private DataGridTableStyle tsActions;
            private DataGridTableStyle tsDevice;
            private DataGridTableStyle tsMacros;
            private DataGridTableStyle tsTriggers;
            private DataGridTableStyle tsZone;
            private DataGridTextBoxColumn dataGridTextBoxColumn10;
            private DataGridTextBoxColumn dataGridTextBoxColumn11;
            private DataGridTextBoxColumn dataGridTextBoxColumn12;
            private DataGridTextBoxColumn dataGridTextBoxColumn13;
            private DataGridTextBoxColumn dataGridTextBoxColumn14;
            private DataGridTextBoxColumn dataGridTextBoxColumn15;
            private DataGridTextBoxColumn dataGridTextBoxColumn16;
            private DataGridTextBoxColumn device_options;
            private DataGridTextBoxColumn dgtbcMacroName;
            private DataGridTextBoxColumn tbcActionCommand;
            private DataGridTextBoxColumn tbcActionEnabled;
            private DataGridTextBoxColumn tbcActionName;
            private DataGridTextBoxColumn tbcActionType;
            private DataGridTextBoxColumn tbcMacroEnable;
            private DataGridTextBoxColumn tbcTriggerEnabled;
            private DataGridTextBoxColumn tbcTriggerName;
            private DataGridTextBoxColumn zone_name;
            /// <summary>
            /// The ErrorProvider shows an error icon and message beside a control, which gives
            /// invalid input a visible signal.
            /// </summary>
            private ErrorProvider errorProvider;
            private GroupBox gbExCondition;
            private GroupBox gbCondition;
            private GroupBox gbAction;
            private GroupBox gbTrigger;
            private GroupBox gbMacro;
            private GroupBox gbAdvanced;
            private GroupBox gbCamera;
            private GroupBox gbDevice;
            private GroupBox gbZone;
            private IRCommandDictionary _irDictionary;
            private Label lbDimBrightBy;
            private Label lbPresetOn;
            private Label lbRampRate;
            private MainMenu mmMain;
            private MenuItem menuItem2;
            private MenuItem menuItem3;
            private MenuItem miConnect;
            private MenuItem miDisconnect;
            private MenuItem miExit;
            private MenuItem miExport;
            private MenuItem miFile;
            private MenuItem miLine;
            private MenuItem miOpenXSL;
            private OpenFileDialog ofdOpenXSL;
            private Panel plAdvanced;
            private Panel plAutomationDetailView;
            private Panel plAutomationGridView;
            private Panel plZonesDetailView;
            private RichTextBox rtbExTrigger;
            private SaveFileDialog sfdExportToXML;
            private Splitter splitter1;
            private Splitter splitter2;
            private Splitter splitter3;
            private Splitter splitter4;
            private StatusBar sbStatus;
            private Timer tmRejectChanges;
            private TabControl tcMain;
            private TabPage tpConfiguration;
            private TabPage tpMacros;
            private TabPage tpZones;
            private TreeView tvConfiguration;
            private TreeView tvMacros;
            private TreeView tvZones;
            #endregion

            #region State

            /// <summary>
            /// These flags start false, so every field counts as invalid until validation code sets
            /// its flag to true.
            /// </summary>
            private bool zone_nameIsValid;
            private bool macro_nameIsValid;
            private bool trigger_nameIsValid;
            private bool device_nameIsValid;
            private bool devAddressIsValid;
            private bool hourIsValid;
            private bool minuteIsValid;
            private bool secondIsValid;
            /// <summary>
            /// The form starts disconnected.
            /// </summary>
            private bool _connected;
            /// <summary>
            /// This flag is false by default, so changes count as not user-initiated until it is
            /// set.
            /// </summary>
            private bool userInitiated;
            /// <summary>
            /// This remembers a previously selected tree node and is null before the first
            /// selection, so code that reads it must handle null.
            /// </summary>
            private TreeNode prevNode;
            #endregion
      }
}
