using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Data;
using System.Xml;



namespace DorsaNia.mControlEditor
{
	//########################################################################################################
	public partial class mControlEditor : Form
	{
		private void InitializeDataSet()
		{
			// A new dataset and new tables are built on every load. Handlers attached to the
			// previous tables therefore do not carry over, and GetXMLData attaches them again.
			_dsXML = new DataSet();
			DevicesTbl = new DataTable();
			dev_id = new DataColumn();
			name = new DataColumn();
			dev_zoneid = new DataColumn();
			order = new DataColumn();
			dev_img = new DataColumn();
			status = new DataColumn();
			module = new DataColumn();
			address = new DataColumn();
			dprotocol = new DataColumn();
			adapter = new DataColumn();
			options = new DataColumn();
			notifyflags = new DataColumn();
			visible = new DataColumn();
			ZonesTbl = new DataTable();
			zone_id = new DataColumn();
			zones_name = new DataColumn();
			zones_order = new DataColumn();
			MacrosTbl = new DataTable();
			mac_id = new DataColumn();
			mac_name = new DataColumn();
			mac_order = new DataColumn();
			mac_zoneid = new DataColumn();
			mac_triggers = new DataColumn();
			mac_enabled = new DataColumn();
			mac_status = new DataColumn();
			ActionsTbl = new DataTable();
			act_id = new DataColumn();
			act_name = new DataColumn();
			act_macroid = new DataColumn();
			act_actionType = new DataColumn();
			act_enabled = new DataColumn();
			act_order = new DataColumn();
			act_command = new DataColumn();
			TriggersTbl = new DataTable();
			trig_id = new DataColumn();
			trig_name = new DataColumn();
			trig_macid = new DataColumn();
			trig_order = new DataColumn();
			trig_enabled = new DataColumn();
			Conditions = new DataTable();
			cond_id = new DataColumn();
			cond_name = new DataColumn();
			cond_trigid = new DataColumn();
			cond_type = new DataColumn();
			cond_ctext = new DataColumn();
			CommandTbl = new DataTable();
			ir_id = new DataColumn();
			ir_name = new DataColumn();
			ir_code = new DataColumn();
			ir_trigger = new DataColumn();
			ir_order = new DataColumn();


			((System.ComponentModel.ISupportInitialize)(_dsXML)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(DevicesTbl)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(ZonesTbl)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(MacrosTbl)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(ActionsTbl)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(TriggersTbl)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(Conditions)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(CommandTbl)).BeginInit();
			//
			// dsXML
			//
			_dsXML.CaseSensitive = true;
			// The dataset name has to match the XML root element, because the XPath queries in
			// LoadData start at "/mControlDatabase" and XmlDataDocument maps elements to tables
			// and columns by name.
			_dsXML.DataSetName = "mControlDatabase";
			// Tables join the dataset before their columns are set up. The table and column names
			// set below must match the element names the server sends, or XmlDataDocument will not
			// put those elements into rows.
			_dsXML.Tables.AddRange(new DataTable[] {
														DevicesTbl,
														ZonesTbl,
														MacrosTbl,
														ActionsTbl,
														TriggersTbl,
														Conditions,
														CommandTbl});

			//Devices Table............................................................
			DevicesTbl.CaseSensitive = true;
			DevicesTbl.Columns.AddRange(new DataColumn[] {	dev_id,
															  name,
															  dev_zoneid,
															  order,
															  dev_img,
															  status,
															  module,
															  address,
															  dprotocol,
															  adapter,
															  options,
															  notifyflags,
															  visible });
			DevicesTbl.TableName = DEVICE;
			// The primary key lets rows be found by id, and a duplicate device id in the server
			// data makes the load fail.
			DevicesTbl.PrimaryKey = new DataColumn[] {dev_id};

			dev_id.Caption = ID;
			dev_id.ColumnName = ID;
			// Because the id is typed as Int32, id text that is not numeric cannot be loaded into
			// this column.
			dev_id.DataType = typeof(System.Int32);

			name.AllowDBNull = false;
			name.Caption = NAME;
			name.ColumnName = NAME;

			// Columns with AllowDBNull false reject a row whose element lacks that value.
			dev_zoneid.AllowDBNull = false;
			dev_zoneid.Caption = "zoneid";
			dev_zoneid.ColumnName = "zoneid";
			dev_zoneid.DataType = typeof(System.Int32);

			order.ColumnName = ORDER;
			order.DataType = typeof(System.Int32);

			dev_img.ColumnName = "devimg";
			// Defaults apply only when the element is missing from a row; a value the server sends
			// always wins.
			dev_img.DefaultValue = "Lights.gif";

			status.Caption = string.Empty;
			status.ColumnName = "status";

			module.AllowDBNull = false;
			module.ColumnName = "module";

			address.AllowDBNull = false;
			address.ColumnName = "address";

			dprotocol.AllowDBNull = false;
			dprotocol.ColumnName = "dprotocol";

			adapter.AllowDBNull = false;
			adapter.ColumnName = "adapter";

			options.ColumnName = "options";
			options.DefaultValue = "10";

			notifyflags.ColumnName = "notifyflags";
			notifyflags.DefaultValue = "32767";

			visible.ColumnName = "visible";
			visible.DefaultValue = "false";


			//Zones Table..............................................................
			ZonesTbl.CaseSensitive = true;
			ZonesTbl.Columns.AddRange(new DataColumn[] {	zone_id,
				zones_name,
				zones_order });
			ZonesTbl.TableName = ZONE;
			// The zone id is the key used by Select("id='...'") in Process_ChangeZone.
			ZonesTbl.PrimaryKey = new DataColumn[] {zone_id};

			zone_id.ColumnName = ID;
			zone_id.DataType = typeof(System.Int32);
			zones_name.ColumnName = NAME;
			zones_name.DataType = typeof(System.String);
			zones_order.ColumnName = ORDER;
			zones_order.DataType = typeof(System.Int32);



			//Macros Table.............................................................
			MacrosTbl.CaseSensitive = true;
			MacrosTbl.Columns.AddRange(new DataColumn[] {	mac_id,
															mac_name,
															mac_order,
															mac_zoneid,
															mac_triggers,
															mac_enabled,
															mac_status});

			MacrosTbl.TableName = MACRO;
			MacrosTbl.PrimaryKey = new DataColumn[] {mac_id};
			mac_id.ColumnName = ID;
			mac_id.DataType = typeof(System.Int32);
			mac_name.ColumnName = NAME;
			mac_order.ColumnName = ORDER;
			mac_zoneid.ColumnName = "zoneid";
			mac_triggers.ColumnName = "triggers";
			mac_enabled.ColumnName = "enabled";
			mac_status.ColumnName = "status";


			//Actions Table............................................................
			ActionsTbl.CaseSensitive = true;
			ActionsTbl.Columns.AddRange(new DataColumn[] { act_id,
															 act_name,
															 act_macroid,
															 act_actionType,
															 act_enabled,
															 act_order,
															 act_command});

			ActionsTbl.TableName = ACTION;
			ActionsTbl.PrimaryKey = new DataColumn[] {act_id};

			act_id.ColumnName = ID;
			act_id.DataType = typeof(System.Int32);
			act_name.ColumnName = NAME;
			act_macroid.ColumnName = "macroid";
			act_actionType.ColumnName = "action-type";
			act_enabled.ColumnName = "enabled";
			act_order.ColumnName = ORDER;
			act_command.ColumnName = "command";


			//Triggers Table...........................................................
			TriggersTbl.CaseSensitive = true;
			TriggersTbl.Columns.AddRange(new DataColumn[] {	trig_id,
															   trig_name,
															   trig_macid,
															   trig_order,
															   trig_enabled});

			TriggersTbl.TableName = TRIGGER;
			TriggersTbl.PrimaryKey = new DataColumn[] {trig_id};

			trig_id.ColumnName = ID;
			trig_id.DataType = typeof(System.Int32);
			trig_name.ColumnName = NAME;
			trig_macid.ColumnName = "macroid";
			trig_order.ColumnName = ORDER;
			trig_enabled.ColumnName = "enabled";


			//Conditions Table.........................................................
			Conditions.CaseSensitive = true;
			Conditions.Columns.AddRange(new DataColumn[] {	cond_id,
															 cond_name,
															 cond_trigid,
															 cond_type,
															 cond_ctext});

			Conditions.TableName = CONDITION;
			Conditions.PrimaryKey = new DataColumn[] {cond_id};

			cond_id.ColumnName = ID;
			cond_id.DataType = typeof(System.Int32);
			cond_name.ColumnName = NAME;
			cond_trigid.ColumnName = "triggerid";
			// The trigger id is typed so conditions can be matched to triggers by number.
			cond_trigid.DataType = typeof(System.Int32);
			cond_type.ColumnName = "condition-type";
			cond_ctext.ColumnName = "condition";

		
			//CommandTbl...............................................................

			CommandTbl.CaseSensitive = true;
			CommandTbl.Columns.AddRange(new DataColumn[] {	ir_id,
														   ir_name,
														   ir_code,
														   ir_trigger,
														   ir_order});

			// This table has no primary key, so repeated ids are kept as separate rows.
			CommandTbl.TableName = "Command";

			ir_id.ColumnName = ID;
			ir_name.ColumnName = NAME;
			ir_code.ColumnName = "code";
			ir_trigger.ColumnName = "trigger";
			// The column name "sort-order" differs from the ORDER name the other tables use,
			// because it has to follow the element name in the data.
			ir_order.ColumnName = "sort-order";

			

			
			((System.ComponentModel.ISupportInitialize)(_dsXML)).EndInit();
			((System.ComponentModel.ISupportInitialize)(DevicesTbl)).EndInit();
			((System.ComponentModel.ISupportInitialize)(ZonesTbl)).EndInit();
			((System.ComponentModel.ISupportInitialize)(MacrosTbl)).EndInit();
			((System.ComponentModel.ISupportInitialize)(ActionsTbl)).EndInit();
			((System.ComponentModel.ISupportInitialize)(TriggersTbl)).EndInit();
			((System.ComponentModel.ISupportInitialize)(Conditions)).EndInit();
			((System.ComponentModel.ISupportInitialize)(CommandTbl)).EndInit();


		}
	
		/// <summary>
		/// Rebuilds the dataset from the server's XML. It returns false after showing the error, so
		/// LoadData leaves the trees unfilled.
		/// </summary>
		private bool GetXMLData()
		{
			try
			{
				InitializeDataSet();

				// The document is bound to the dataset before LoadXml, so loading the XML fills
				// the tables at the same time.
				_xmlDoc = new XmlDataDocument(_dsXML);

				_xmlDoc.LoadXml(_mServer.GetXmlDataSet());

				// now lets create the namespace manager to be used when looking at the
				// exhaustive list of devices, macros, zones triggers and conditions.

				_nsmgr = new XmlNamespaceManager(_xmlDoc.NameTable);
				// The prefix is registered on this document's name table, so any XPath that uses
				// "mControl:" depends on this instance.
				_nsmgr.AddNamespace("mControl", "http://dorsania.com/mControl");

				//after the tables are loaded we need to register the delete events
				_dsXML.Tables[DEVICE].DefaultView.Table.RowDeleting				+=new DataRowChangeEventHandler(Device_RowDeleting);
				// These handlers are attached only after the XML is loaded and must be attached on
				// each reload, since the tables are new each time.
				_dsXML.Tables[ZONE].DefaultView.Table.RowDeleting				+=new DataRowChangeEventHandler(Zone_RowDeleting);
				_dsXML.Tables[MACRO].DefaultView.Table.RowDeleting				+=new DataRowChangeEventHandler(Macro_RowDeleting);
				_dsXML.Tables[ACTION].DefaultView.Table.RowDeleting				+= new DataRowChangeEventHandler(Action_RowDeleting);
				_dsXML.Tables[TRIGGER].DefaultView.Table.RowDeleting			+= new DataRowChangeEventHandler(Trigger_RowDeleting);
				_dsXML.Tables[CONDITION].DefaultView.Table.RowDeleting			+= new DataRowChangeEventHandler(Condition_RowDeleting);

				//there are changes in the data that was written to the tables
				//these changes are not LIVE until AcceptChanges() is called
				_dsXML.AcceptChanges();

				// The rows were marked Unchanged just before this point, so any later row state
				// reflects only edits made after the load.
				return true;
			}
			catch (Exception ex)
			{
				// Exceptions here are shown to the user and not rethrown.
				ShowException(ex);
				return false;
			}

		}

		//############################################################################################
		// EVENT HANDLER METHODS  
		//############################################################################################

		//a new zone has been added
		private void Process_InsertZone(XmlDocument xDoc)
		{
			TreeNode newNode = new TreeNode();
			string zoneID;
			string zoneName;
			string zoneOrder;

			//insert a new node. the node name is device name and the tag is the xml doc
			//we first need to add the node. this can be done by obtaining the node info
			//this must be done using gui thread. to do this we use calls to the tree view
			//beginInvok to then add node.
			GetZoneInfo(xDoc, out zoneID, out zoneName, out zoneOrder);

			newNode.Tag = xDoc.FirstChild;
			newNode.Text = zoneName;

			// BeginInvoke queues the add on the UI thread and returns at once, so the node may not
			// be in the tree yet when the next lines run.
			tvZones.BeginInvoke(new AddNodeToTreeView(tvZones.Nodes[0].Nodes.Add),new object[] { newNode});


			// update the datatable.
			LoadTableRow(ZONE, zoneID, zoneName, zoneOrder);


			//update all the combo boxes to include the new zone
			EventHandler oldTriggerZone = new EventHandler(cboActionZone_SelectedIndexChanged);


			// The handler is detached while the data source is reset, so rebinding the list does
			// not run the zone-change logic. It is attached again afterwards.
			pnlAction.ActionDevZone.SelectedIndexChanged -= oldTriggerZone;
			// Setting the data source to null first forces the combo box to rebind even when the
			// list it gets is equal to the old one.
			pnlAction.ActionDevZone.DataSource = null;
			pnlAction.ActionDevZone.DataSource = _mServer.ZonesList.GetValues();
			pnlAction.ActionDevZone.SelectedIndexChanged += oldTriggerZone;

			pnlMacro.MacroZone.DataSource = null;
			pnlMacro.MacroZone.DataSource = _mServer.ZonesList.GetValues();
			


			// BeginUpdate and EndUpdate keep the combo box from redrawing while its items are
			// replaced.
			pnlCondition.TriggerZone.BeginUpdate();
			pnlCondition.TriggerZone.DataSource = _mServer.ZonesList.GetValues();
			pnlCondition.TriggerZone.EndUpdate();

			//prevent further insertions.
			pnlZone.ZoneName.Clear();
			dgZones.Refresh();

		}

		
		//. a zone has been deleted
		private void Process_DeleteZone(XmlDocument xDoc)
		{
			//get info
			string zoneID;
			string zoneName;
			string zoneOrder;

			GetZoneInfo(xDoc, out zoneID, out zoneName, out zoneOrder);


			//find the node in the treeview and delete.
			// TreeNode.Remove: Mono's TreeNodeCollection.Remove ignores a node of another collection.
			GetSecondLevelNode(zoneID,ZONE,tvZones).Remove();


			// delete the zone and then find the datatable and remove the zone.
			DeleteTableRow(ZONE, zoneID, new RowDeleting(Zone_RowDeleting));

			//prevent message box from showing itself again.
			userInitiated = false;

		}

		//. a zone has changed
		private void Process_ChangeZone(XmlDocument xDoc)
		{
			string zoneID;
			string zoneName;
			string zoneOrder;
			GetZoneInfo(xDoc, out zoneID,out zoneName,out zoneOrder);

			//alter the data table
			DataRow[] zoneRow = _dsXML.Tables[ZONE].Select("id='" + zoneID + "'");

			// If no row has this id, indexing the first element throws.
			zoneRow[0][NAME] = zoneName;
			zoneRow[0][ORDER]= zoneOrder;

			//alter the treeview.

			//change the node in the tree view for immediate update.  
			GetSecondLevelNode(zoneID,ZONE,tvZones).Text = zoneName;

			// The row was already edited above; this call passes the same values again through the
			// common row loader.
			LoadTableRow(ZONE,zoneID,zoneName,zoneOrder);

		}


		//a device has been added
		private void Process_InsertDevice(XmlDocument xDoc)
		{
			TreeNode newNode = new TreeNode();
			string devID;
			string devName;
			string roomName;
			string roomID;
			string devImg;
			string options;
			string notifyFlags;
			string module;
			string address;
			string protocol;
			string adapter;
			string order;
			string state;
			string visible;


			//insert a new node. the node name is device name and the tag is the xml doc
			//we first need to add the node. this can be done by obtaining the node info
			//this must be done using gui thread. to do this we use calls to the tree view
			//beginInvok to then add node.
			GetDeviceInfo(xDoc, out devID, out devName, out roomID, out order, out devImg, out state, out module, out address,
				out protocol, out adapter, out roomName, out notifyFlags, out visible, out options);

			newNode.Tag = xDoc.FirstChild;
			newNode.Text = devName;

			// only add the device if the devID >= 0

			if (System.Int32.Parse(devID) >= 0)
			{
				//add node to tree veiw.
				tvZones.BeginInvoke(new AddNodeToTreeView(GetSecondLevelNode(roomID,ZONE,tvZones).Nodes.Add),new object[] { newNode});

				//update the device table.
				LoadTableRow(DEVICE,devID,devName,roomID,order,devImg,state,module,address,protocol,adapter,options,notifyFlags,visible);
			}




		}	
		
		//a device was changed 
		private void Process_ChangeDevice(XmlDocument xDoc)
		{
			
			// grab the device info
			string devID = null;
			string devName = null;
			string roomName = null;
			string roomID = null;
			string devImg = null;
			string options = null;
			string notifyFlags = null;
			string module = null;
			string address = null;
			string protocol = null;
			string adapter = null;
			string order = null;
			string state = null;
			string visible = null;

			

			GetDeviceInfo(xDoc, out devID, out devName, out roomID, out order, out devImg, out state, out module, out address,
				out protocol, out adapter, out roomName, out notifyFlags, out visible, out options);

			LoadTableRow(DEVICE,devID,devName,roomID,order,devImg,state,module,address,protocol,adapter,options,notifyFlags,visible);

			TreeNode newNode = FindTreeNode(devID,DEVICE,tvZones.Nodes[0].Nodes);
			newNode.Text = devName;
		
		}		
		
		//a device was deleted 
		private void Process_DeleteDevice(XmlDocument xDoc)
		{


			//grab the device info.
			string devID = null;
			string devName = null;
			string roomName = null;
			string roomID = null;
			string devImg = null;
			string options = null;
			string notifyFlags = null;
			string module = null;
			string address = null;
			string protocol = null;
			string adapter = null;
			string order = null;
			string state = null;
			string visible = null;

			
			GetDeviceInfo(xDoc, out devID, out devName, out roomID, out order, out devImg, out state, out module, out address,
				out protocol, out adapter, out roomName, out notifyFlags, out visible, out options);



			//find node for removal.
			GetThirdLevelNode(devID,roomID,tvZones).Remove();

			//deleting the node caused a bulk event to happen. You dont want this
			//for this situation. The bulk event prevents the grid from trying to refresh
			//a table that was deleted.The problem was that when nodes area delete an event is fired and
			//and window pops up.
			userInitiated=false; //prevent "bulk change occurred " message box from popping up
			DeleteTableRow(DEVICE, devID,  new RowDeleting(Device_RowDeleting));
			
			// while you are at it set userInitiated back to false to 
			// prevent messageBox poping up when device is deleted.
			userInitiated = false;
		}	


		//a bulk command has occured
		private void Process_ChangeBulk(XmlDocument xDoc)
		{
			//when bulk occurs we need to do a clear dataset, remove all nodes and then
			// re-load the dataset.
			ClearData(new SetDataBinding(dgZones.SetDataBinding),tvZones);
			ClearData(new SetDataBinding(dgMacros.SetDataBinding),tvMacros);
			tvZones.Nodes.Clear();
			tvMacros.Nodes.Clear();
			tvConfiguration.Nodes.Clear();
			
			// let the user know another client changed data on mServer
			
			if (userInitiated)
			{
				string msg = "Bulk change has occurred on mServer. The data will now refresh";
				string caption = "mServer Bulk Change Event";
				MessageBoxIcon icon = MessageBoxIcon.Asterisk;
				MessageBoxButtons buttons = MessageBoxButtons.OK;
			
				MessageBox.Show(this,msg,caption,buttons,icon);
			}
			
			//prevent another bulk event from occuring when the dataset is loaded.
			_dsXML = null;
			LoadData();
			userInitiated = false;
			gbDevice.Visible=false;
			gbZone.Visible=false;
		
		}



		//a new macro has been added
		private void Process_InsertMacro(XmlDocument xDoc)
		{
			TreeNode newNode = new TreeNode();
			string macroName;
			string macroID;
			string zoneID;
			string triggers;
			string enabled;
			string order;
			string state;


			
			//insert a new node. the node name is device name and the tag is the xml doc
			//we first need to add the node. this can be done by obtaining the node info
			//this must be done using gui thread. to do this we use calls to the tree view
			//beginInvok to then add node.
			GetMacroInfo(xDoc, out macroID, out macroName, out order, out zoneID, out triggers, out enabled, out state);

			newNode.Tag = xDoc.FirstChild;
			newNode.Text = macroName;

			//add the trigger and action nodes
			TreeNode tNode = new TreeNode(TRIGGERS);
			// Every macro node gets its triggers container at index 0 and its actions container at
			// index 1. Later code finds children by those indexes.
			tNode.Tag = TRIGGERS;
			newNode.Nodes.Add(tNode);

			tNode = new TreeNode(ACTIONS);
			tNode.Tag = ACTIONS;
			newNode.Nodes.Add(tNode);

			// The macro node is built with its child containers before being queued, so it reaches
			// the tree complete.
			tvMacros.BeginInvoke(new AddNodeToTreeView(tvMacros.Nodes[0].Nodes.Add),new object[] { newNode});

			// update the datatable.
			AddNewMacro(macroID,macroName,order,zoneID,triggers,enabled,state);
			pnlMacro.MacroName.Clear();
		}


		//a macro has been deleted
		private void Process_DeleteMacro(XmlDocument xDoc)
		{
			string macroName=null;
			string macroID=null;
			string zoneID=null;
			string triggers=null;
			string enabled=null;
			string order=null;
			string state=string.Empty;
			
			GetMacroInfo(xDoc, out macroID, out macroName, out order, out zoneID, out triggers, out enabled, out state);


			//find the node and delete it.
			tvMacros.Nodes[0].Nodes.Remove(GetSecondLevelNode(macroID,MACRO,tvMacros));

			DeleteTableRow(MACRO, macroID, new RowDeleting(Macro_RowDeleting));
		}

		
		//a macro has changed
		private void Process_ChangeMacro(XmlDocument xDoc)
		{
			

			string macroName;
			string macroID;
			string zoneID;
			string triggers;
			string enabled;
			string order;
			string state;


			GetMacroInfo(xDoc, out macroID, out macroName, out order, out zoneID, out triggers, out enabled, out state);

			//alter the data table
			DataRow[] macroRow = _dsXML.Tables[MACRO].Select("id='" + macroID + "'");

			macroRow[0][NAME]=macroName;
			macroRow[0][ORDER] = order;
			macroRow[0]["zoneid"]=zoneID;
			macroRow[0]["triggers"]= triggers;
			macroRow[0]["enabled"]= enabled;
			macroRow[0]["status"]= state;

			//alter the treeview.
			//change the node in the tree view for immediate update.  
			GetSecondLevelNode(macroID,MACRO,tvMacros).Text = macroName;

			//there are changes in the data that was written to the tables
			//these changes are not LIVE until AcceptChanges() is called
			_dsXML.Tables[MACRO].AcceptChanges();

		}

		//an action has been added
		private void Process_InsertAction(XmlDocument xDoc)
		{
			TreeNode newNode = new TreeNode();
			string actionName;
			string actionID;
			string command;
			string macroID;
			string actionType;
			string enabled;
			string order;


			
			//insert a new node. the node name is device name and the tag is the xml doc
			//we first need to add the node. this can be done by obtaining the node info
			//this must be done using gui thread. to do this we use calls to the tree view
			//beginInvok to then add node.
			GetActionInfo(xDoc, out actionID,out actionName, out macroID, out actionType, out enabled, out order, out command);

			newNode.Tag = xDoc.FirstChild;
			newNode.Text = actionName;


			
			//add the node					to the specified parent. 1 is actions,  0 would be triggers
			tvMacros.BeginInvoke(new AddNodeToTreeView(GetSecondLevelNode(macroID,MACRO,tvMacros).Nodes[1].Nodes.Add),new object[] { newNode});

			// update the datatable.
			LoadTableRow(ACTION, actionID,actionName,macroID,actionType,enabled,order,command);

		}


		//a trigger has changed
		private void Process_ChangeTrigger(XmlDocument xDoc)
		{
			XmlNode root = xDoc.FirstChild;

			//change the node in the tree view for immediate update.
			TreeNode triggerNode = FindTreeNode(root[ID].InnerText,TRIGGER,tvMacros.Nodes[0].Nodes);
			triggerNode.Text = root[NAME].InnerText;

			//alter the data table
			LoadTableRow(TRIGGER,root[ID].InnerText,root[NAME].InnerText,
				root["macroid"].InnerText,
				root[ORDER].InnerText,
				root["enabled"].InnerText);
		}


		//a condition has changed
		private void Process_ChangeCondition(XmlDocument xDoc)
		{
			XmlNode root = xDoc.FirstChild;

			//change the node in the tree view for immediate update.
			TreeNode conditionNode = FindTreeNode(root[ID].InnerText,CONDITION,tvMacros.Nodes[0].Nodes);
			// A change to a condition that is not in the tree is ignored, and its table row is not
			// updated either.
			if (conditionNode != null)
			{
				conditionNode.Text = root[NAME].InnerText;

				//alter the data table
				LoadTableRow(CONDITION,root[ID].InnerText,root[NAME].InnerText,
					root["triggerid"].InnerText,
					root["condition-type"].InnerText,
					root["condition"].InnerText);
			}
		}

		
		//an action has changed
		private void Process_ChangeAction(XmlDocument xDoc)
		{
			XmlNode root = xDoc.FirstChild;

			string actionName;
			string actionID;
			string command;
			string macroID;
			string actionType;
			string enabled;
			string order;
			
			GetActionInfo(xDoc, out actionID,out actionName, out macroID, out actionType, out enabled, out order, out command);


			//alter the treeview.

			//change the node in the tree view for immediate update.  
			TreeNode macroNode = GetSecondLevelNode(root["macroid"].InnerText,MACRO,tvMacros);
			TreeNode actionNode;
			// Each action node's Tag holds the XmlNode set when the node was added, and its id
			// element is compared with the changed id.
			foreach(TreeNode tn in macroNode.Nodes[1].Nodes)  // trigger=0, action=1
			{
				actionNode = tn;
				if(((XmlNode)actionNode.Tag)[ID].InnerText == root[ID].InnerText)
				{
					actionNode.Text = root[NAME].InnerText;
					break;	
				}
			}

			//alter the data table
			LoadTableRow(ACTION,actionID,actionName,macroID,actionType,enabled,order,command);


		}

		//an action has been deleted
		private void Process_DeleteAction(XmlDocument xDoc)
		{
			XmlNode root = xDoc.FirstChild;
			// The flag is cleared first, so any bulk event raised by this delete shows no message
			// box.
			userInitiated = false;

			//find the node and delete it.
			TreeNode nodeToDelete = FindTreeNode(root[ID].InnerText,ACTION,tvMacros.Nodes[0].Nodes);
			nodeToDelete.Remove();

			DeleteTableRow(ACTION, root[ID].InnerText, new RowDeleting(Action_RowDeleting));
		}


		//a trigger has been deleted
		private void Process_DeleteTrigger(XmlDocument xDoc)
		{

			XmlNode root = xDoc.FirstChild;
			userInitiated = false;

			//find the node and delete it.
			TreeNode nodeToDelete = FindTreeNode(root[ID].InnerText,TRIGGER,tvMacros.Nodes[0].Nodes);
			nodeToDelete.Remove();

			DeleteTableRow(TRIGGER, root[ID].InnerText,new RowDeleting(Trigger_RowDeleting));
		}

		//a condition has been deleted
		private void Process_DeleteCondition(XmlDocument xDoc)
		{
			XmlNode root = xDoc.FirstChild;
			userInitiated = false;

			//find the node and delete it.
			TreeNode nodeToDelete = FindTreeNode(root[ID].InnerText,CONDITION,tvMacros.Nodes[0].Nodes);
			nodeToDelete.Remove();

			DeleteTableRow(CONDITION, root[ID].InnerText, new RowDeleting(Condition_RowDeleting));
		}

		
		
		
		//a trigger has been added
		private void Process_InsertTrigger(XmlDocument xDoc)
		{
			TreeNode newNode = new TreeNode();
			string triggerName;
			string triggerID;
			string macroID;
			string order;
			string enabled;




			//insert a new node. the node name is device name and the tag is the xml doc
			//we first need to add the node. this can be done by obtaining the node info
			//this must be done using gui thread. to do this we use calls to the tree view
			//beginInvok to then add node.
			GetTriggerInfo(xDoc, out triggerID, out triggerName, out macroID, out order, out enabled);

			newNode.Tag = xDoc.FirstChild;
			newNode.Text = triggerName;


			
			//add the node					to the specified parent. 1 id actions,  0 is triggers
			tvMacros.BeginInvoke(new AddNodeToTreeView(GetSecondLevelNode(macroID,MACRO,tvMacros).Nodes[0].Nodes.Add),new object[] { newNode});

			LoadTableRow(TRIGGER,triggerID,triggerName,
				macroID,
				order,
				enabled);
				
		}


		
		//a condition has been added.
		private void Process_InsertCondition(XmlDocument xDoc)
		{
			TreeNode newNode = new TreeNode();
			string conditionName;
			string conditionID;
			string conditionText;
			string conditionType;
			string triggerID;


			//insert a new node. the node name is device name and the tag is the xml doc
			//we first need to add the node. this can be done by obtaining the node info
			//this must be done using gui thread. to do this we use calls to the tree view
			//beginInvok to then add node.
			GetConditionInfo(xDoc, out conditionID, out conditionName, out conditionText, 
				out  conditionType, out  triggerID);

			newNode.Tag = xDoc.FirstChild;
			newNode.Text = conditionName;
		}


		//an ir command has been added
		private void Process_InsertCommand(XmlDocument xDoc)
		{

			//dont need to do NOTHING in this case because the treeview
			//has no need to get updated... gotta do this this way.

			pnlCondition.ExTriggerName.Clear();
			
		}


		//pass here the exception to the tree view form to process
		internal static void ShowException(Exception ex)
		{
			// The full exception text, including the stack trace, is shown. The method is static
			// so that it can be called without a form instance.
			MessageBox.Show(ex.ToString(),"ERROR!",MessageBoxButtons.OK, MessageBoxIcon.Stop);
		}


		public mControlEditor()
		{
			// The order matters: controls must exist before panels are wired, and the connection
			// must be made before LoadData, which does nothing when it is not connected.
			InitializeComponent();
			InitializeUserComponents();
			ConnectToServer();
			LoadData();
		}

		private void InitializeUserComponents()
		{
			_irDictionary = new IRCommandDictionary();

			// One handler is shared by the Add and Save buttons of most panels; triggers use their
			// own handler.
			EventHandler btAddClick = new EventHandler(btSaveAdd_Click);

			//this really should be all you need because this same event gets fired for Save and Add
			this.pnlZone.AddButton.Click +=btAddClick;
			this.pnlZone.SaveButton.Click +=btAddClick;

			this.pnlZone.DeleteButton.Click +=new EventHandler(pnlZone_DeleteClicked);
      

			this.pnlDevice.AddButton.Click +=btAddClick;
			this.pnlDevice.SaveButton.Click +=btAddClick; 
			this.pnlDevice.DeleteButton.Click+=new EventHandler(plDevice_DeleteClicked);

			this.pnlMacro.AddButton.Click+= btAddClick;
			this.pnlMacro.SaveButton.Click+= btAddClick;

			this.pnlTrigger.AddButton.Click +=new EventHandler(btSaveAddTrigger_Click);
			this.pnlTrigger.SaveButton.Click +=new EventHandler(btSaveAddTrigger_Click);
			

			this.pnlCondition.AddButton.Click+=btAddClick;
			this.pnlCondition.SaveButton.Click+=btAddClick; 

			this.pnlAction.AddButton.Click +=btAddClick;
			this.pnlAction.SaveButton.Click +=btAddClick;

		}

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				try
				{
					// A failure to disconnect is shown and swallowed, so the components and the
					// base class are still disposed.
					DisconnectFromMServer();
				}
				catch(Exception ex)
				{
					ShowException(ex);
				}

				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}


		private void LoadData()
		{
			try
			{
				// When there is no connection, nothing is loaded and no message is given.
				if(_connected)
				{

					//step1  now that the dataset is loaded we need to populate the trees
					if(GetXMLData())
					{
						// Config groups are loaded before the trees are populated, since the
						// configuration tree is filled from them.
						LoadConfigGroups();

						//1.1 load up the combo boxes
						LoadIRCommands();
						LoadMCETriggers();
						LoadMCEActions();
						LoadSunsetSunRise();


						//2.1 this is just a task to load up the trees with macros ect.

						//This loop is to populate the top two levels of each tree Zones and Macros.
						PopulateTreeSection(ZONES,tvZones);
						// The top two levels of each tree have to exist before LoadConstituents
						// attaches child items to them.
						PopulateTreeSection(MACROS,tvMacros);
						PopulateTreeSection("ConfigGroups",tvConfiguration);

						//2.3 load the devices, macros, zones, configgroups tables
						//in the databinding for data grids. The breakout was accomplished
						//initially because an "edit" or any changes in storage of the
						//datasrcXML was destroying the only link the tree view had.
						LoadConstituents("/mControlDatabase/Devices/Device",tvZones.Nodes[0].Nodes, ZONE, string.Empty,"zoneid" );
						// Triggers and actions attach to macros by "macroid"; devices attach to
						// zones by "zoneid".
						LoadConstituents("/mControlDatabase/Triggers/Trigger",tvMacros.Nodes[0].Nodes,MACRO, TRIGGER,"macroid" );
						LoadConstituents("/mControlDatabase/Actions/Action",tvMacros.Nodes[0].Nodes, MACRO, ACTION,"macroid");
						LoadConstituents("/mControlDatabase/ConfigItems/ConfigItem",tvConfiguration.Nodes[0].Nodes,"ConfigGroup", string.Empty,"grp-id");

						// this loop takes the macros and puts all the conditions under their triggers
						TreeNode macro;
						foreach(TreeNode t in tvMacros.Nodes[0].Nodes)
						{
							//this is where you are defining the tag for a trigger in a macro!
							macro = t.Nodes[0];
							LoadConstituents("/mControlDatabase/Conditions/Condition",macro.Nodes,TRIGGER, string.Empty,"triggerid");
						}

						

						
						// restrict the devID from being added by user.
						DisableNewRowAdd();
					}
				}
			}
			catch(Exception ex)
			{
				ShowException(ex);
			}
		}
	}
}
