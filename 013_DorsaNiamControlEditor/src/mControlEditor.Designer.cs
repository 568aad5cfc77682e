using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Xml.Xsl;
using System.Xml.XPath;
using System.IO;
using System.Xml.Schema;
using System.Threading;
using System.Reflection;


namespace DorsaNia.mControlEditor
{
	public partial class mControlEditor : System.Windows.Forms.Form
	{
        #region WindowsDesigner
		/// <summary>
		/// Layout stays suspended until the end; controls added earlier dock last, so each Fill
		/// panel is added before its Top and Left siblings.
		/// </summary>
		private void InitializeComponent()
		{ 
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(mControlEditor));
			this.mmMain = new MainMenu(this.components);
			this.miFile = new MenuItem();
			this.miConnect = new MenuItem();
			this.miDisconnect = new MenuItem();
			this.miOpenXSL = new MenuItem();
			this.miExport = new MenuItem();
			this.miLine = new MenuItem();
			this.miExit = new MenuItem();
			this.menuItem2 = new MenuItem();
			this.menuItem3 = new MenuItem();
			this.sbStatus = new StatusBar();
			this.sfdExportToXML = new SaveFileDialog();
			this.errorProvider = new ErrorProvider(this.components);
			this.tpZones = new TabPage();
			this.splitter2 = new Splitter();
			this.plZonesDetailView = new Panel();
			this.gbCamera = new GroupBox();
			this.pnlCamera = new PanelCamera();
			this.gbDevice = new GroupBox();
			this.pnlDevice = new PanelDevice();
			this.gbAdvanced = new GroupBox();
			this.plAdvanced = new Panel();
			this.cbDimBrightBy = new ComboBox();
			this.cbRampRate = new ComboBox();
			this.cbPresetOn = new ComboBox();
			this.lbPresetOn = new Label();
			this.lbDimBrightBy = new Label();
			this.lbRampRate = new Label();
			this.gbZone = new GroupBox();
			this.pnlZone = new PanelZone();
			this.dgZones = new Grid();
			this.tsZone = new DataGridTableStyle();
			this.zone_name = new DataGridTextBoxColumn();
			this.tsDevice = new DataGridTableStyle();
			this.dataGridTextBoxColumn10 = new DataGridTextBoxColumn();
			this.dataGridTextBoxColumn11 = new DataGridTextBoxColumn();
			this.dataGridTextBoxColumn12 = new DataGridTextBoxColumn();
			this.dataGridTextBoxColumn13 = new DataGridTextBoxColumn();
			this.dataGridTextBoxColumn14 = new DataGridTextBoxColumn();
			this.dataGridTextBoxColumn15 = new DataGridTextBoxColumn();
			this.dataGridTextBoxColumn16 = new DataGridTextBoxColumn();
			this.splitter1 = new Splitter();
			this.tvZones = new TreeView();
			this.tbcActionCommand = new DataGridTextBoxColumn();
			this.device_options = new DataGridTextBoxColumn();
			this.tcMain = new TabControl();
			this.tpMacros = new TabPage();
			this.splitter4 = new Splitter();
			this.plAutomationDetailView = new Panel();
			this.gbCondition = new GroupBox();
			this.pnlCondition = new PanelCondition();
			this.btDeleteCondition = new Button();
			this.gbExCondition = new GroupBox();
			this.rtbExTrigger = new RichTextBox();
			this.gbAction = new GroupBox();
			this.pnlAction = new PanelAction();
			this.gbTrigger = new GroupBox();
			this.pnlTrigger = new PanelTrigger();
			this.gbMacro = new GroupBox();
			this.pnlMacro = new PanelMacro();
			this.plAutomationGridView = new Panel();
			this.dgMacros = new Grid();
			this.tsMacros = new DataGridTableStyle();
			this.tsActions = new DataGridTableStyle();
			this.tsTriggers = new DataGridTableStyle();
			this.splitter3 = new Splitter();
			this.tvMacros = new TreeView();
			this.tpConfiguration = new TabPage();
			this.tvConfiguration = new TreeView();
			this.tmRejectChanges = new System.Windows.Forms.Timer(this.components);
			this.ofdOpenXSL = new OpenFileDialog();
			this.tbcTriggerEnabled = new DataGridTextBoxColumn();
			this.tbcTriggerName = new DataGridTextBoxColumn();
			this.tbcActionEnabled = new DataGridTextBoxColumn();
			this.tbcActionType = new DataGridTextBoxColumn();
			this.tbcActionName = new DataGridTextBoxColumn();
			this.tbcMacroEnable = new DataGridTextBoxColumn();
			this.dgtbcMacroName = new DataGridTextBoxColumn();
			this.cdcZone = new CustomDataGridTextBoxColumn();
			((System.ComponentModel.ISupportInitialize)(this.errorProvider)).BeginInit();
			this.tpZones.SuspendLayout();
			this.plZonesDetailView.SuspendLayout();
			this.gbCamera.SuspendLayout();
			this.gbDevice.SuspendLayout();
			this.gbAdvanced.SuspendLayout();
			this.plAdvanced.SuspendLayout();
			this.gbZone.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.dgZones)).BeginInit();
			this.tcMain.SuspendLayout();
			this.tpMacros.SuspendLayout();
			this.plAutomationDetailView.SuspendLayout();
			this.gbCondition.SuspendLayout();
			this.gbExCondition.SuspendLayout();
			this.gbAction.SuspendLayout();
			this.gbTrigger.SuspendLayout();
			this.gbMacro.SuspendLayout();
			this.plAutomationGridView.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.dgMacros)).BeginInit();
			this.tpConfiguration.SuspendLayout();
			this.SuspendLayout();
			// 
			// mmMain
			// 
			this.mmMain.MenuItems.AddRange(new MenuItem[] {
															  this.miFile,
															  this.menuItem2});
			// 
			// miFile
			// 
			this.miFile.Index = 0;
			this.miFile.MenuItems.AddRange(new MenuItem[] {
															  this.miConnect,
															  this.miDisconnect,
															  this.miOpenXSL,
															  this.miExport,
															  this.miLine,
															  this.miExit});
			this.miFile.Text = "File";
			// 
			// miConnect
			// 
			this.miConnect.Enabled = false;
			this.miConnect.Index = 0;
			this.miConnect.Text = "Connect...";
			this.miConnect.Click += new System.EventHandler(this.miConnect_Click);
			// 
			// miDisconnect
			// 
			this.miDisconnect.Enabled = false;
			this.miDisconnect.Index = 1;
			this.miDisconnect.Text = "Disconnect...";
			this.miDisconnect.Click += new System.EventHandler(this.miDisconnect_Click);
			// 
			// miOpenXSL
			// 
			this.miOpenXSL.Index = 2;
			this.miOpenXSL.Text = "Load XSLT File...";
			this.miOpenXSL.Visible = false;
			this.miOpenXSL.Click += new System.EventHandler(this.miOpenXSL_Click);
			// 
			// miExport
			// 
			this.miExport.Enabled = false;
			this.miExport.Index = 3;
			this.miExport.Text = "Export to XML";
			this.miExport.Visible = false;
			this.miExport.Click += new System.EventHandler(this.menuItem1_Click);
			// 
			// miLine
			// 
			this.miLine.Index = 4;
			this.miLine.Text = "-";
			// 
			// miExit
			// 
			this.miExit.Index = 5;
			this.miExit.Text = "Exit";
			this.miExit.Click += new System.EventHandler(this.miExit_Click);
			// 
			// menuItem2
			// 
			this.menuItem2.Index = 1;
			this.menuItem2.MenuItems.AddRange(new MenuItem[] {
																 this.menuItem3});
			this.menuItem2.Text = "Help";
			// 
			// menuItem3
			// 
			this.menuItem3.Index = 0;
			this.menuItem3.Text = "About mControl Editor";
			this.menuItem3.Click += new System.EventHandler(this.menuItem3_Click);
			// 
			// sbStatus
			// 
			this.sbStatus.Location = new System.Drawing.Point(0, 606);
			this.sbStatus.Name = "sbStatus";
			this.sbStatus.Size = new System.Drawing.Size(944, 16);
			this.sbStatus.TabIndex = 1;
			// 
			// sfdExportToXML
			// 
			this.sfdExportToXML.DefaultExt = "xml";
			this.sfdExportToXML.FileName = "mControlData";
			this.sfdExportToXML.Filter = "xml files (*.xml)|";
			this.sfdExportToXML.FileOk += new System.ComponentModel.CancelEventHandler(this.sfdExportToXML_FileOk);
			// 
			// errorProvider
			// 
			// BlinkRate keeps its default: Mono hands it to a timer even with NeverBlink, and a timer refuses 0.
			this.errorProvider.BlinkStyle = System.Windows.Forms.ErrorBlinkStyle.NeverBlink;
			this.errorProvider.ContainerControl = this;
			// 
			// tpZones
			// 
			this.tpZones.AutoScroll = true;
			this.tpZones.Controls.Add(this.splitter2);
			this.tpZones.Controls.Add(this.plZonesDetailView);
			this.tpZones.Controls.Add(this.dgZones);
			this.tpZones.Controls.Add(this.splitter1);
			this.tpZones.Controls.Add(this.tvZones);
			this.tpZones.Location = new System.Drawing.Point(4, 4);
			this.tpZones.Name = "tpZones";
			this.tpZones.Size = new System.Drawing.Size(936, 580);
			this.tpZones.TabIndex = 0;
			this.tpZones.Text = "Manage Zones";
			// 
			// splitter2
			// 
			this.splitter2.Dock = System.Windows.Forms.DockStyle.Top;
			this.splitter2.Location = new System.Drawing.Point(194, 282);
			this.splitter2.Name = "splitter2";
			this.splitter2.Size = new System.Drawing.Size(742, 2);
			this.splitter2.TabIndex = 8;
			this.splitter2.TabStop = false;
			// 
			// plZonesDetailView
			// 
			this.plZonesDetailView.AutoScroll = true;
			this.plZonesDetailView.Controls.Add(this.gbCamera);
			this.plZonesDetailView.Controls.Add(this.gbDevice);
			this.plZonesDetailView.Controls.Add(this.gbZone);
			this.plZonesDetailView.Dock = System.Windows.Forms.DockStyle.Fill;
			this.plZonesDetailView.Location = new System.Drawing.Point(194, 282);
			this.plZonesDetailView.Name = "plZonesDetailView";
			this.plZonesDetailView.Size = new System.Drawing.Size(742, 298);
			this.plZonesDetailView.TabIndex = 7;
			// 
			// gbCamera
			// 
			this.gbCamera.Controls.Add(this.pnlCamera);
			this.gbCamera.Dock = System.Windows.Forms.DockStyle.Left;
			this.gbCamera.Location = new System.Drawing.Point(677, 0);
			this.gbCamera.Name = "gbCamera";
			this.gbCamera.Size = new System.Drawing.Size(144, 281);
			this.gbCamera.TabIndex = 31;
			this.gbCamera.TabStop = false;
			this.gbCamera.Text = "Camera";
			this.gbCamera.Visible = false;
			this.gbCamera.VisibleChanged += new System.EventHandler(this.gbCamera_VisibleChanged);
			// 
			// pnlCamera
			// 
			this.pnlCamera.Location = new System.Drawing.Point(0, 0);
			this.pnlCamera.Name = "pnlCamera";
			this.pnlCamera.Size = new System.Drawing.Size(153, 217);
			this.pnlCamera.TabIndex = 0;
			// 
			// gbDevice
			// 
			this.gbDevice.Controls.Add(this.pnlDevice);
			this.gbDevice.Controls.Add(this.gbAdvanced);
			this.gbDevice.Dock = System.Windows.Forms.DockStyle.Left;
			this.gbDevice.Location = new System.Drawing.Point(173, 0);
			this.gbDevice.Name = "gbDevice";
			this.gbDevice.Size = new System.Drawing.Size(504, 281);
			this.gbDevice.TabIndex = 30;
			this.gbDevice.TabStop = false;
			this.gbDevice.Text = DEVICE;
			this.gbDevice.Visible = false;
			// 
			// pnlDevice
			// 
			this.pnlDevice.Dock = System.Windows.Forms.DockStyle.Fill;
			this.pnlDevice.Location = new System.Drawing.Point(3, 16);
			this.pnlDevice.Name = "pnlDevice";
			this.pnlDevice.Padding = new System.Windows.Forms.Padding(5);
			this.pnlDevice.Size = new System.Drawing.Size(298, 262);
			this.pnlDevice.TabIndex = 28;
			// 
			// gbAdvanced
			// 
			this.gbAdvanced.Controls.Add(this.plAdvanced);
			this.gbAdvanced.Dock = System.Windows.Forms.DockStyle.Right;
			this.gbAdvanced.Location = new System.Drawing.Point(301, 16);
			this.gbAdvanced.Name = "gbAdvanced";
			this.gbAdvanced.Size = new System.Drawing.Size(200, 262);
			this.gbAdvanced.TabIndex = 27;
			this.gbAdvanced.TabStop = false;
			this.gbAdvanced.Text = "Advanced";
			this.gbAdvanced.Visible = false;
			// 
			// plAdvanced
			// 
			this.plAdvanced.Controls.Add(this.cbDimBrightBy);
			this.plAdvanced.Controls.Add(this.cbRampRate);
			this.plAdvanced.Controls.Add(this.cbPresetOn);
			this.plAdvanced.Controls.Add(this.lbPresetOn);
			this.plAdvanced.Controls.Add(this.lbDimBrightBy);
			this.plAdvanced.Controls.Add(this.lbRampRate);
			this.plAdvanced.Dock = System.Windows.Forms.DockStyle.Fill;
			this.plAdvanced.Location = new System.Drawing.Point(3, 16);
			this.plAdvanced.Name = "plAdvanced";
			this.plAdvanced.Size = new System.Drawing.Size(194, 243);
			this.plAdvanced.TabIndex = 6;
			this.plAdvanced.Visible = false;
			// 
			// cbDimBrightBy
			// 
			this.cbDimBrightBy.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cbDimBrightBy.Items.AddRange(new object[] {
															   "10%",
															   "20%",
															   "25%",
															   "50%",
															   "75%"});
			this.cbDimBrightBy.Location = new System.Drawing.Point(8, 24);
			this.cbDimBrightBy.Name = "cbDimBrightBy";
			this.cbDimBrightBy.Size = new System.Drawing.Size(121, 21);
			this.cbDimBrightBy.TabIndex = 1;
			this.cbDimBrightBy.Visible = false;
			// 
			// cbRampRate
			// 
			this.cbRampRate.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cbRampRate.Items.AddRange(new object[] {
															"0.1 Seconds",
															"0.2 Seconds",
															"0.3 Seconds",
															"0.5 Seconds",
															"2.0 Seconds",
															"4.5 Seconds",
															"6.5 Seconds",
															"8.5 Seconds"});
			this.cbRampRate.Location = new System.Drawing.Point(8, 136);
			this.cbRampRate.Name = "cbRampRate";
			this.cbRampRate.Size = new System.Drawing.Size(121, 21);
			this.cbRampRate.TabIndex = 5;
			// 
			// cbPresetOn
			// 
			this.cbPresetOn.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cbPresetOn.Items.AddRange(new object[] {
															"13%",
															"25%",
															"38%",
															"50%",
															"63%",
															"75%",
															"88%",
															"100%"});
			this.cbPresetOn.Location = new System.Drawing.Point(8, 80);
			this.cbPresetOn.Name = "cbPresetOn";
			this.cbPresetOn.Size = new System.Drawing.Size(121, 21);
			this.cbPresetOn.TabIndex = 3;
			this.cbPresetOn.Visible = false;
			// 
			// lbPresetOn
			// 
			this.lbPresetOn.AutoSize = true;
			this.lbPresetOn.Location = new System.Drawing.Point(8, 63);
			this.lbPresetOn.Name = "lbPresetOn";
			this.lbPresetOn.Size = new System.Drawing.Size(55, 13);
			this.lbPresetOn.TabIndex = 2;
			this.lbPresetOn.Text = "Preset On";
			this.lbPresetOn.Visible = false;
			// 
			// lbDimBrightBy
			// 
			this.lbDimBrightBy.AutoSize = true;
			this.lbDimBrightBy.Location = new System.Drawing.Point(8, 7);
			this.lbDimBrightBy.Name = "lbDimBrightBy";
			this.lbDimBrightBy.Size = new System.Drawing.Size(71, 13);
			this.lbDimBrightBy.TabIndex = 0;
			this.lbDimBrightBy.Text = "Dim/Bright By";
			this.lbDimBrightBy.Visible = false;
			// 
			// lbRampRate
			// 
			this.lbRampRate.AutoSize = true;
			this.lbRampRate.Location = new System.Drawing.Point(8, 119);
			this.lbRampRate.Name = "lbRampRate";
			this.lbRampRate.Size = new System.Drawing.Size(60, 13);
			this.lbRampRate.TabIndex = 4;
			this.lbRampRate.Text = "Ramp Rate";
			// 
			// gbZone
			// 
			this.gbZone.Controls.Add(this.pnlZone);
			this.gbZone.Dock = System.Windows.Forms.DockStyle.Left;
			this.gbZone.Location = new System.Drawing.Point(0, 0);
			this.gbZone.Name = "gbZone";
			this.gbZone.Size = new System.Drawing.Size(173, 281);
			this.gbZone.TabIndex = 29;
			this.gbZone.TabStop = false;
			this.gbZone.Text = ZONE;
			this.gbZone.Visible = false;
			// 
			// pnlZone
			// 
			this.pnlZone.Dock = System.Windows.Forms.DockStyle.Fill;
			this.pnlZone.Location = new System.Drawing.Point(3, 16);
			this.pnlZone.Name = "pnlZone";
			this.pnlZone.Padding = new System.Windows.Forms.Padding(5);
			this.pnlZone.Size = new System.Drawing.Size(167, 262);
			this.pnlZone.TabIndex = 0;
			this.pnlZone.TabStop = false;
			// 
			// dgZones
			// 
			this.dgZones.DataMember = "";
			this.dgZones.Dock = System.Windows.Forms.DockStyle.Top;
			this.dgZones.HeaderForeColor = System.Drawing.SystemColors.ControlText;
			this.dgZones.Location = new System.Drawing.Point(194, 0);
			this.dgZones.Name = "dgZones";
			this.dgZones.Size = new System.Drawing.Size(742, 282);
			this.dgZones.TabIndex = 1;
			// 
			// tsZone
			// 
			this.tsZone.DataGrid = this.dgZones;
			this.tsZone.GridColumnStyles.AddRange(new System.Windows.Forms.DataGridColumnStyle[] {
																									 this.zone_name});
			this.tsZone.HeaderForeColor = System.Drawing.SystemColors.ControlText;
			this.tsZone.MappingName = ZONE;
			this.tsZone.ReadOnly = true;
			// 
			// zone_name
			// 
			this.zone_name.Format = "";
			this.zone_name.FormatInfo = null;
			this.zone_name.HeaderText = "Zone Name";
			this.zone_name.MappingName = NAME;
			this.zone_name.Width = 75;
			// 
			// tsDevice
			// 
			this.tsDevice.DataGrid = this.dgZones;
			this.tsDevice.GridColumnStyles.AddRange(new System.Windows.Forms.DataGridColumnStyle[] {
																										this.dataGridTextBoxColumn10,
																										this.dataGridTextBoxColumn11,
																										this.dataGridTextBoxColumn12,
																										this.dataGridTextBoxColumn13,
																										this.dataGridTextBoxColumn14,
																										this.dataGridTextBoxColumn15,
																										this.dataGridTextBoxColumn16});
			this.tsDevice.HeaderForeColor = System.Drawing.SystemColors.ControlText;
			this.tsDevice.MappingName = DEVICE;
			// Mono refuses a second table style while both MappingNames are still empty.
			this.dgZones.TableStyles.AddRange(new System.Windows.Forms.DataGridTableStyle[] {
																								this.tsZone,
																								this.tsDevice});
			this.tsDevice.ReadOnly = true;
			// 
			// dataGridTextBoxColumn10
			// 
			this.dataGridTextBoxColumn10.Format = "";
			this.dataGridTextBoxColumn10.FormatInfo = null;
			this.dataGridTextBoxColumn10.HeaderText = "Device Name";
			this.dataGridTextBoxColumn10.MappingName = NAME;
			this.dataGridTextBoxColumn10.Width = 75;
			// 
			// dataGridTextBoxColumn11
			// 
			this.dataGridTextBoxColumn11.Format = "";
			this.dataGridTextBoxColumn11.FormatInfo = null;
			this.dataGridTextBoxColumn11.HeaderText = "Module Type";
			this.dataGridTextBoxColumn11.MappingName = "module";
			this.dataGridTextBoxColumn11.Width = 75;
			// 
			// dataGridTextBoxColumn12
			// 
			this.dataGridTextBoxColumn12.Format = "";
			this.dataGridTextBoxColumn12.FormatInfo = null;
			this.dataGridTextBoxColumn12.HeaderText = "Device Address";
			this.dataGridTextBoxColumn12.MappingName = "address";
			this.dataGridTextBoxColumn12.Width = 75;
			// 
			// dataGridTextBoxColumn13
			// 
			this.dataGridTextBoxColumn13.Format = "";
			this.dataGridTextBoxColumn13.FormatInfo = null;
			this.dataGridTextBoxColumn13.HeaderText = "Device Protocol";
			this.dataGridTextBoxColumn13.MappingName = "dprotocol";
			this.dataGridTextBoxColumn13.Width = 75;
			// 
			// dataGridTextBoxColumn14
			// 
			this.dataGridTextBoxColumn14.Format = "";
			this.dataGridTextBoxColumn14.FormatInfo = null;
			this.dataGridTextBoxColumn14.HeaderText = "Adapter";
			this.dataGridTextBoxColumn14.MappingName = "adapter";
			this.dataGridTextBoxColumn14.Width = 75;
			// 
			// dataGridTextBoxColumn15
			// 
			this.dataGridTextBoxColumn15.Format = "";
			this.dataGridTextBoxColumn15.FormatInfo = null;
			this.dataGridTextBoxColumn15.HeaderText = "Port";
			this.dataGridTextBoxColumn15.MappingName = "port";
			this.dataGridTextBoxColumn15.Width = 75;
			// 
			// splitter1
			// 
			this.splitter1.Location = new System.Drawing.Point(192, 0);
			this.splitter1.Name = "splitter1";
			this.splitter1.Size = new System.Drawing.Size(2, 580);
			this.splitter1.TabIndex = 6;
			this.splitter1.TabStop = false;
			// 
			// tvZones
			// 
			this.tvZones.AllowDrop = true;
			this.tvZones.Dock = System.Windows.Forms.DockStyle.Left;
			this.tvZones.HideSelection = false;
			this.tvZones.Location = new System.Drawing.Point(0, 0);
			this.tvZones.Name = "tvZones";
			this.tvZones.Size = new System.Drawing.Size(192, 580);
			this.tvZones.TabIndex = 0;
			this.tvZones.DragDrop += new System.Windows.Forms.DragEventHandler(this.tvZones_DragDrop);
			this.tvZones.DragOver += new System.Windows.Forms.DragEventHandler(this.tvZones_DragOver);
			this.tvZones.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.TreeView_AfterSelect);
			this.tvZones.DragEnter += new System.Windows.Forms.DragEventHandler(this.tvZones_DragEnter);
			this.tvZones.ItemDrag += new System.Windows.Forms.ItemDragEventHandler(this.tvZones_ItemDrag);
			// 
			// tbcActionCommand
			// 
			this.tbcActionCommand.Format = "";
			this.tbcActionCommand.FormatInfo = null;
			this.tbcActionCommand.HeaderText = "Command";
			this.tbcActionCommand.MappingName = "command";
			this.tbcActionCommand.Width = 75;
			// 
			// device_options
			// 
			this.device_options.Format = "";
			this.device_options.FormatInfo = null;
			this.device_options.HeaderText = "Options";
			this.device_options.MappingName = "options";
			this.device_options.Width = 75;
			// 
			// tcMain
			// 
			this.tcMain.Alignment = System.Windows.Forms.TabAlignment.Bottom;
			this.tcMain.Controls.Add(this.tpZones);
			this.tcMain.Controls.Add(this.tpMacros);
			this.tcMain.Controls.Add(this.tpConfiguration);
			this.tcMain.Dock = System.Windows.Forms.DockStyle.Fill;
			this.tcMain.ItemSize = new System.Drawing.Size(84, 18);
			this.tcMain.Location = new System.Drawing.Point(0, 0);
			this.tcMain.Name = "tcMain";
			this.tcMain.SelectedIndex = 0;
			this.tcMain.Size = new System.Drawing.Size(944, 606);
			this.tcMain.TabIndex = 0;
			this.tcMain.SelectedIndexChanged += new System.EventHandler(this.tcMain_SelectedIndexChanged);
			// 
			// tpMacros
			// 
			this.tpMacros.AutoScroll = true;
			this.tpMacros.Controls.Add(this.splitter4);
			this.tpMacros.Controls.Add(this.plAutomationDetailView);
			this.tpMacros.Controls.Add(this.plAutomationGridView);
			this.tpMacros.Controls.Add(this.splitter3);
			this.tpMacros.Controls.Add(this.tvMacros);
			this.tpMacros.Location = new System.Drawing.Point(4, 4);
			this.tpMacros.Name = "tpMacros";
			this.tpMacros.Size = new System.Drawing.Size(936, 580);
			this.tpMacros.TabIndex = 1;
			this.tpMacros.Text = "Manage Macros";
			// 
			// splitter4
			// 
			this.splitter4.Dock = System.Windows.Forms.DockStyle.Top;
			this.splitter4.Location = new System.Drawing.Point(194, 281);
			this.splitter4.Name = "splitter4";
			this.splitter4.Size = new System.Drawing.Size(742, 2);
			this.splitter4.TabIndex = 5;
			this.splitter4.TabStop = false;
			// 
			// plAutomationDetailView
			// 
			this.plAutomationDetailView.AutoScroll = true;
			this.plAutomationDetailView.AutoSize = true;
			this.plAutomationDetailView.Controls.Add(this.gbCondition);
			this.plAutomationDetailView.Controls.Add(this.gbExCondition);
			this.plAutomationDetailView.Controls.Add(this.gbAction);
			this.plAutomationDetailView.Controls.Add(this.gbTrigger);
			this.plAutomationDetailView.Controls.Add(this.gbMacro);
			this.plAutomationDetailView.Dock = System.Windows.Forms.DockStyle.Fill;
			this.plAutomationDetailView.Location = new System.Drawing.Point(194, 281);
			this.plAutomationDetailView.Name = "plAutomationDetailView";
			this.plAutomationDetailView.Size = new System.Drawing.Size(742, 299);
			this.plAutomationDetailView.TabIndex = 4;
			// 
			// gbCondition
			// 
			this.gbCondition.Controls.Add(this.pnlCondition);
			this.gbCondition.Controls.Add(this.btDeleteCondition);
			this.gbCondition.Dock = System.Windows.Forms.DockStyle.Left;
			this.gbCondition.Location = new System.Drawing.Point(890, 0);
			this.gbCondition.Name = "gbCondition";
			this.gbCondition.Size = new System.Drawing.Size(280, 282);
			this.gbCondition.TabIndex = 4;
			this.gbCondition.TabStop = false;
			this.gbCondition.Text = CONDITION;
			this.gbCondition.Visible = false;
			// 
			// pnlCondition
			// 
			this.pnlCondition.Dock = System.Windows.Forms.DockStyle.Fill;
			this.pnlCondition.Location = new System.Drawing.Point(3, 16);
			this.pnlCondition.Name = "pnlCondition";
			this.pnlCondition.Padding = new System.Windows.Forms.Padding(5);
			this.pnlCondition.Size = new System.Drawing.Size(274, 263);
			this.pnlCondition.TabIndex = 25;
			// 
			// btDeleteCondition
			// 
			this.btDeleteCondition.Location = new System.Drawing.Point(8, 312);
			this.btDeleteCondition.Name = "btDeleteCondition";
			this.btDeleteCondition.Size = new System.Drawing.Size(88, 23);
			this.btDeleteCondition.TabIndex = 24;
			this.btDeleteCondition.Text = "Delete Condition";
			this.btDeleteCondition.Visible = false;
			this.btDeleteCondition.Click += new System.EventHandler(this.btDeleteCondition_Click);
			// 
			// gbExCondition
			// 
			this.gbExCondition.Controls.Add(this.rtbExTrigger);
			this.gbExCondition.Dock = System.Windows.Forms.DockStyle.Left;
			this.gbExCondition.Location = new System.Drawing.Point(571, 0);
			this.gbExCondition.Name = "gbExCondition";
			this.gbExCondition.Size = new System.Drawing.Size(319, 282);
			this.gbExCondition.TabIndex = 5;
			this.gbExCondition.TabStop = false;
			this.gbExCondition.Text = "External Event";
			this.gbExCondition.Visible = false;
			this.gbExCondition.VisibleChanged += new System.EventHandler(this.gbExCondition_VisibleChanged);
			// 
			// rtbExTrigger
			// 
			this.rtbExTrigger.Dock = System.Windows.Forms.DockStyle.Fill;
			this.rtbExTrigger.Location = new System.Drawing.Point(3, 16);
			this.rtbExTrigger.Name = "rtbExTrigger";
			this.rtbExTrigger.ReadOnly = true;
			this.rtbExTrigger.Size = new System.Drawing.Size(313, 263);
			this.rtbExTrigger.TabIndex = 0;
			this.rtbExTrigger.Text = "";
			// 
			// gbAction
			// 
			this.gbAction.Controls.Add(this.pnlAction);
			this.gbAction.Dock = System.Windows.Forms.DockStyle.Left;
			this.gbAction.Location = new System.Drawing.Point(347, 0);
			this.gbAction.Name = "gbAction";
			this.gbAction.Size = new System.Drawing.Size(224, 282);
			this.gbAction.TabIndex = 3;
			this.gbAction.TabStop = false;
			this.gbAction.Text = ACTION;
			this.gbAction.Visible = false;
			// 
			// pnlAction
			// 
			this.pnlAction.Dock = System.Windows.Forms.DockStyle.Fill;
			this.pnlAction.Location = new System.Drawing.Point(3, 16);
			this.pnlAction.Name = "pnlAction";
			this.pnlAction.Padding = new System.Windows.Forms.Padding(5);
			this.pnlAction.Size = new System.Drawing.Size(218, 263);
			this.pnlAction.TabIndex = 0;
			// 
			// gbTrigger
			// 
			this.gbTrigger.Controls.Add(this.pnlTrigger);
			this.gbTrigger.Dock = System.Windows.Forms.DockStyle.Left;
			this.gbTrigger.Location = new System.Drawing.Point(175, 0);
			this.gbTrigger.Name = "gbTrigger";
			this.gbTrigger.Size = new System.Drawing.Size(172, 282);
			this.gbTrigger.TabIndex = 2;
			this.gbTrigger.TabStop = false;
			this.gbTrigger.Text = TRIGGER;
			this.gbTrigger.Visible = false;
			// 
			// pnlTrigger
			// 
			this.pnlTrigger.Dock = System.Windows.Forms.DockStyle.Fill;
			this.pnlTrigger.Location = new System.Drawing.Point(3, 16);
			this.pnlTrigger.Name = "pnlTrigger";
			this.pnlTrigger.Padding = new System.Windows.Forms.Padding(5);
			this.pnlTrigger.Size = new System.Drawing.Size(166, 263);
			this.pnlTrigger.TabIndex = 0;
			// 
			// gbMacro
			// 
			this.gbMacro.Controls.Add(this.pnlMacro);
			this.gbMacro.Dock = System.Windows.Forms.DockStyle.Left;
			this.gbMacro.Location = new System.Drawing.Point(0, 0);
			this.gbMacro.Name = "gbMacro";
			this.gbMacro.Size = new System.Drawing.Size(175, 282);
			this.gbMacro.TabIndex = 1;
			this.gbMacro.TabStop = false;
			this.gbMacro.Text = MACRO;
			this.gbMacro.Visible = false;
			// 
			// pnlMacro
			// 
			this.pnlMacro.Dock = System.Windows.Forms.DockStyle.Fill;
			this.pnlMacro.Location = new System.Drawing.Point(3, 16);
			this.pnlMacro.Name = "pnlMacro";
			this.pnlMacro.Padding = new System.Windows.Forms.Padding(5);
			this.pnlMacro.Size = new System.Drawing.Size(169, 263);
			this.pnlMacro.TabIndex = 0;
			// 
			// plAutomationGridView
			// 
			this.plAutomationGridView.Controls.Add(this.dgMacros);
			this.plAutomationGridView.Dock = System.Windows.Forms.DockStyle.Top;
			this.plAutomationGridView.Location = new System.Drawing.Point(194, 0);
			this.plAutomationGridView.Name = "plAutomationGridView";
			this.plAutomationGridView.Size = new System.Drawing.Size(742, 281);
			this.plAutomationGridView.TabIndex = 1;
			// 
			// dgMacros
			// 
			this.dgMacros.DataMember = "";
			this.dgMacros.Dock = System.Windows.Forms.DockStyle.Fill;
			this.dgMacros.HeaderForeColor = System.Drawing.SystemColors.ControlText;
			this.dgMacros.Location = new System.Drawing.Point(0, 0);
			this.dgMacros.Name = "dgMacros";
			this.dgMacros.Size = new System.Drawing.Size(742, 281);
			this.dgMacros.TabIndex = 0;
			// 
			// tsMacros
			// 
			this.tsMacros.DataGrid = this.dgMacros;
			this.tsMacros.HeaderForeColor = System.Drawing.SystemColors.ControlText;
			this.tsMacros.MappingName = MACRO;
			this.tsMacros.ReadOnly = true;
			// 
			// tsActions
			// 
			this.tsActions.DataGrid = this.dgMacros;
			this.tsActions.HeaderForeColor = System.Drawing.SystemColors.ControlText;
			this.tsActions.MappingName = ACTION;
			this.tsActions.ReadOnly = true;
			// 
			// tsTriggers
			// 
			this.tsTriggers.DataGrid = this.dgMacros;
			this.tsTriggers.HeaderForeColor = System.Drawing.SystemColors.ControlText;
			this.tsTriggers.MappingName = TRIGGER;
			this.dgMacros.TableStyles.AddRange(new System.Windows.Forms.DataGridTableStyle[] {
																								  this.tsMacros,
																								  this.tsActions,
																								  this.tsTriggers});
			this.tsTriggers.ReadOnly = true;
			// 
			// splitter3
			// 
			this.splitter3.Location = new System.Drawing.Point(192, 0);
			this.splitter3.Name = "splitter3";
			this.splitter3.Size = new System.Drawing.Size(2, 580);
			this.splitter3.TabIndex = 2;
			this.splitter3.TabStop = false;
			// 
			// tvMacros
			// 
			this.tvMacros.Dock = System.Windows.Forms.DockStyle.Left;
			this.tvMacros.HideSelection = false;
			this.tvMacros.Location = new System.Drawing.Point(0, 0);
			this.tvMacros.Name = "tvMacros";
			this.tvMacros.Size = new System.Drawing.Size(192, 580);
			this.tvMacros.TabIndex = 0;
			this.tvMacros.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.TreeView_AfterSelect);
			// 
			// tpConfiguration
			// 
			this.tpConfiguration.AutoScroll = true;
			this.tpConfiguration.Controls.Add(this.tvConfiguration);
			this.tpConfiguration.Location = new System.Drawing.Point(4, 4);
			this.tpConfiguration.Name = "tpConfiguration";
			this.tpConfiguration.Size = new System.Drawing.Size(936, 580);
			this.tpConfiguration.TabIndex = 2;
			this.tpConfiguration.Text = "mServer Configuration";
			// 
			// tvConfiguration
			// 
			this.tvConfiguration.Dock = System.Windows.Forms.DockStyle.Left;
			this.tvConfiguration.Location = new System.Drawing.Point(0, 0);
			this.tvConfiguration.Name = "tvConfiguration";
			this.tvConfiguration.Size = new System.Drawing.Size(192, 580);
			this.tvConfiguration.TabIndex = 0;
			this.tvConfiguration.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.tvConfiguration_AfterSelect);
			// 
			// tmRejectChanges
			// 
			this.tmRejectChanges.Tick += new System.EventHandler(this.tmRejectChanges_Tick);
			// 
			// ofdOpenXSL
			// 
			this.ofdOpenXSL.Filter = "xsl files (*.xsl)|";
			this.ofdOpenXSL.FileOk += new System.ComponentModel.CancelEventHandler(this.ofdOpenXSL_FileOk);
			// 
			// tbcTriggerEnabled
			// 
			this.tbcTriggerEnabled.Format = "";
			this.tbcTriggerEnabled.FormatInfo = null;
			this.tbcTriggerEnabled.HeaderText = "Enabled";
			this.tbcTriggerEnabled.MappingName = "enabled";
			this.tbcTriggerEnabled.Width = 75;
			// 
			// tbcTriggerName
			// 
			this.tbcTriggerName.Format = "";
			this.tbcTriggerName.FormatInfo = null;
			this.tbcTriggerName.HeaderText = "Trigger Name";
			this.tbcTriggerName.MappingName = NAME;
			this.tbcTriggerName.Width = 75;
			// 
			// tbcActionEnabled
			// 
			this.tbcActionEnabled.Format = "";
			this.tbcActionEnabled.FormatInfo = null;
			this.tbcActionEnabled.HeaderText = "Enabled";
			this.tbcActionEnabled.MappingName = "enabled";
			this.tbcActionEnabled.Width = 75;
			// 
			// tbcActionType
			// 
			this.tbcActionType.Format = "";
			this.tbcActionType.FormatInfo = null;
			this.tbcActionType.HeaderText = "Action Type";
			this.tbcActionType.MappingName = "action-type";
			this.tbcActionType.Width = 75;
			// 
			// tbcActionName
			// 
			this.tbcActionName.Format = "";
			this.tbcActionName.FormatInfo = null;
			this.tbcActionName.HeaderText = "Action Name";
			this.tbcActionName.MappingName = "Name";
			this.tbcActionName.Width = 75;
			// 
			// tbcMacroEnable
			// 
			this.tbcMacroEnable.Format = "";
			this.tbcMacroEnable.FormatInfo = null;
			this.tbcMacroEnable.HeaderText = "Enabled";
			this.tbcMacroEnable.MappingName = "enabled";
			this.tbcMacroEnable.Width = 75;
			// 
			// dgtbcMacroName
			// 
			this.dgtbcMacroName.Format = "";
			this.dgtbcMacroName.FormatInfo = null;
			this.dgtbcMacroName.HeaderText = "Macro Name";
			this.dgtbcMacroName.MappingName = NAME;
			this.dgtbcMacroName.Width = 75;
			// 
			// cdcZone
			// 
			this.cdcZone.HeaderText = ZONE;
			this.cdcZone.MappingName = "zoneid";
			this.cdcZone.Width = 75;
			// 
			// mControlEditor
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.AutoScroll = true;
			this.ClientSize = new System.Drawing.Size(944, 622);
			this.Controls.Add(this.tcMain);
			this.Controls.Add(this.sbStatus);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximumSize = new System.Drawing.Size(1500, 1500);
			this.Menu = this.mmMain;
			this.Name = "mControlEditor";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "mControl Editor";
			this.Validating += new System.ComponentModel.CancelEventHandler(this.tbName_Validating);
			this.Load += new System.EventHandler(this.mControlEditor_Load);
			((System.ComponentModel.ISupportInitialize)(this.errorProvider)).EndInit();
			this.tpZones.ResumeLayout(false);
			this.plZonesDetailView.ResumeLayout(false);
			this.gbCamera.ResumeLayout(false);
			this.gbDevice.ResumeLayout(false);
			this.gbAdvanced.ResumeLayout(false);
			this.plAdvanced.ResumeLayout(false);
			this.plAdvanced.PerformLayout();
			this.gbZone.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.dgZones)).EndInit();
			this.tcMain.ResumeLayout(false);
			this.tpMacros.ResumeLayout(false);
			this.tpMacros.PerformLayout();
			this.plAutomationDetailView.ResumeLayout(false);
			this.gbCondition.ResumeLayout(false);
			this.gbExCondition.ResumeLayout(false);
			this.gbAction.ResumeLayout(false);
			this.gbTrigger.ResumeLayout(false);
			this.gbMacro.ResumeLayout(false);
			this.plAutomationGridView.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.dgMacros)).EndInit();
			this.tpConfiguration.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion
	}
}
