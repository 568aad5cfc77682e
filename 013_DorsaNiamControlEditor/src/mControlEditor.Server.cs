/*
 * Connects the editor to mServer, builds the zone and macro trees from the server's XML database,
 * and keeps them in step with server notifications. ConnectToServer creates the API object and
 * subscribes to its messages. Each message is queued to the thread pool, moved back to the UI
 * thread, parsed as XML and sent by reason to a Process_ handler; the Get...Info readers pull
 * fields out of such documents. PopulateTreeSection must run before LoadConstituents, because it
 * creates the folder nodes that LoadConstituents fills by index. Row deletions prompt the user and
 * run the server call on a pool thread, sharing the tmRejectChanges timer and the userInitiated
 * flag with the rest of the form.
 */
#region Using

using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using System.Xml;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using DorsaNia.mControl.Lib;
using DorsaNia.mHome.Api;

#endregion

namespace DorsaNia.mControlEditor
{
    public partial class mControlEditor : Form
    {
        /// <summary>
        /// Form setup runs only when a connection already exists, because every data source here is
        /// read from the live _mServer lists.
        /// </summary>
        private void mControlEditor_Load(object sender, EventArgs e)
        {
            if (_connected)
            {
                // The adapter combo is filled before its SelectedIndexChanged handler is attached
                // below, so binding it does not run cbAdapter_SelectedIndexChanged.
                pnlDevice.Adapter.DataSource = _mServer.AdaptersList.GetValues();
                tcMain.Alignment = TabAlignment.Top;

                cbDimBrightBy.SelectedIndex = 0;
                cbPresetOn.SelectedItem = "100%";
                cbRampRate.SelectedIndex = 0;

                // The zone selection handler is detached while DataSource is assigned, because
                // binding a list moves the selected index and would otherwise run the handler
                // before the rest of the form is set up.
                EventHandler eh = new EventHandler(cboActionZone_SelectedIndexChanged);
                pnlAction.ActionDevZone.SelectedIndexChanged -= eh;
                pnlAction.ActionDevZone.DataSource = _mServer.ZonesList.GetValues();
                pnlAction.ActionDevZone.SelectedIndexChanged += eh;

                pnlDevice.Adapter.SelectedIndexChanged += cbAdapter_SelectedIndexChanged;

                pnlMacro.MacroZone.DataSource = _mServer.ZonesList.GetValues();


                //prevent 2 calls when the form first loads
                pnlAction.ActionType.SelectedIndexChanged -= eh;
                pnlAction.ActionType.SelectedIndex = 0;

                pnlAction.ActionDevice.Visible = true;
                pnlAction.ActionType.SelectedIndex = 0;
                // The Macros and Configuration tabs are taken out of the tab control, so the user
                // starts on the remaining tabs.
                tcMain.TabPages.Remove(tpMacros);
                tcMain.TabPages.Remove(tpConfiguration);
                // The server's macro events reach the macro tree through BeginInvoke, which needs its
                // handle; a tab removed before the form shows never creates it.
                IntPtr macroTree = tvMacros.Handle;

                // Index 0 is the first tab still present after the removals above.
                tcMain.SelectedIndex = 0;

                // Validation handlers are attached last, so the text set on these boxes during
                // setup is not checked.
                pnlDevice.Address.Validating += tbAddress_Validating;
                pnlZone.ZoneName.Validating += tbName_Validating;
                pnlDevice.DevName.Validating += tbName_Validating;
                pnlMacro.MacroName.Validating += tbName_Validating;
                pnlTrigger.TriggerName.Validating += tbName_Validating;

                pnlDevice.DeviceModule.SelectedIndexChanged += cbDeviceModule_SelectedIndexChanged;
            }
        }

        #region Data Loading

        /// <summary>
        /// Any failure, whether in construction, Initialize or the subscription, ends in
        /// CleanConnection, which resets the menus and status bar to the disconnected state.
        /// </summary>
        private void ConnectToServer()
        {
            try
            {
                _mServer = new mServerAPI("mControl Editor");
                _mServer.Initialize();
                // The subscription is made after Initialize succeeds, so no server events are
                // handled for a connection that failed to start.
                _mServer.MessageArrived += On_mServerEvent;
                _connected = true;

                sbStatus.Text = "Connected";
                miConnect.Enabled = false;
                // This line leaves Connect disabled, Disconnect enabled and _connected set to
                // true.
                miDisconnect.Enabled = _connected = true;
            }
            catch (WebException e)
            {
                string strError;
                string strCaption;
                // Only a refused or unreachable connection gets the hint about the mServer
                // service; every other WebException status is shown as raw exception text under a
                // "Network Error" caption.
                if (e.Status == WebExceptionStatus.ConnectFailure)
                {
                    strError = "Could not connect to mServer.\nPlease make sure that mServer service has started" +
                               Environment.NewLine + e.ToString();
                    strCaption = "Connection Error";
                }
                else
                {
                    strError = e.ToString();
                    strCaption = "Network Error";
                }
                MessageBoxIcon msgIcon = MessageBoxIcon.Error;
                MessageBoxButtons msgButtons = MessageBoxButtons.OK;
                MessageBox.Show(this, strError, strCaption, msgButtons, msgIcon);
                CleanConnection();
            }
            catch (SocketException)
            {
                string strError = "Could not connect to mServer.\nPlease make sure that mServer service has started";
                string strCaption = "Connection Error";
                MessageBoxIcon msgIcon = MessageBoxIcon.Error;
                MessageBoxButtons msgButtons = MessageBoxButtons.OK;
                MessageBox.Show(this, strError, strCaption, msgButtons, msgIcon);

                CleanConnection();
            }
            catch (Exception e)
            {
                MessageBoxIcon msgIcon = MessageBoxIcon.Error;
                MessageBoxButtons msgButtons = MessageBoxButtons.OK;
                MessageBox.Show(this, e.ToString(), "Error", msgButtons, msgIcon);

                CleanConnection();
            }
        }

        /// <summary>
        /// Builds one top-level tree node for the element /mControlDatabase/pNodeName and its
        /// children. At least one such element must exist: with none, xlMacro[0] is null and
        /// SetChildNodes throws before the try block is reached. Only the first match is used, and
        /// it becomes the Tag of the root node, so later lookups can read the XML back from the
        /// tree.
        /// </summary>
        private void PopulateTreeSection(string pNodeName, TreeView treeview)
        {
            XmlNodeList xlMacro = _xmlDoc.SelectNodes("/mControlDatabase/" + pNodeName, _nsmgr);
            TreeNode node = new TreeNode(pNodeName);
            node.Tag = xlMacro[0];
            SetChildNodes(node, xlMacro[0]);

            // BeginUpdate is paired with EndUpdate in the finally block, so the tree starts
            // redrawing again even when adding the node throws.
            treeview.BeginUpdate();
            try
            {
                // When called from a worker thread, the add is marshalled to the tree's UI thread
                // through Invoke, which blocks until the node has been added.
                if (treeview.InvokeRequired)
                {
                    AddNodeToTreeView nodeDlg = treeview.Nodes.Add;
                    treeview.Invoke(nodeDlg, new object[] {node});
                }
                else
                    treeview.Nodes.Add(node);
            }
            catch (Exception exception)
            {
                ShowException(exception);
            }
            finally
            {
                treeview.EndUpdate();
            }
        }

        /// <summary>
        /// Attaches the XML nodes selected by xpath as children of matching tree nodes. Only tree
        /// nodes whose tagged XML element is named type are used. A candidate is linked when its
        /// compNode child text equals that tree node's ID text; for example, a tree node with ID 5
        /// and compNode "macroid" takes every selected node whose macroid is 5. The work grows as
        /// tree nodes times selected nodes.
        /// </summary>
        private void LoadConstituents(string xpath, TreeNodeCollection _nodes, string type, string subType,
                                      string compNode)
        {
            try
            {
                XmlNodeList xlMacro = _xmlDoc.SelectNodes(xpath, _nsmgr);

                foreach (TreeNode treenode in _nodes)
                {
                    XmlNode xmlnode = (XmlNode) treenode.Tag;

                    // Every tree node in _nodes must carry an XmlNode Tag, because the cast above
                    // throws for any other tag and the outer catch then ends the whole load.
                    if (xmlnode.Name == type)
                    {
                        foreach (XmlNode nodea in xlMacro)
                        {
                            // With no subType, matches go straight under the tree node. A
                            // candidate that lacks a NAME or compNode child throws a
                            // NullReferenceException, which the empty catch swallows, so only that
                            // one candidate is skipped.
                            if (subType == string.Empty)
                            {
                                TreeNode node = new TreeNode();
                                node.Tag = nodea;
                                try
                                {
                                    node.Text = nodea[NAME].InnerText;

                                    if (xmlnode[ID].InnerText == nodea[compNode].InnerText)
                                    {
                                        if (treenode.TreeView.InvokeRequired)
                                        {
                                            AddNodeToTreeView dlg = treenode.Nodes.Add;
                                            treenode.TreeView.Invoke(dlg, new object[] {node});
                                        }
                                        else
                                        {
                                            treenode.Nodes.Add(node);
                                        }
                                    }
                                }
                                catch
                                {
                                }
                            }
                            else
                            {
                                if (xmlnode[ID].InnerText == nodea[compNode].InnerText)
                                {
                                    TreeNode node = new TreeNode();
                                    node.Tag = nodea;
                                    node.Text = nodea[NAME].InnerText;
                                    // TRIGGER and CONDITION nodes go into child 0 and ACTION nodes
                                    // into child 1. These are the Triggers and Actions folders
                                    // that SetChildNodes adds under every macro, so that section
                                    // must already be built.
                                    if (subType == TRIGGER)
                                    {
                                        if (treenode.TreeView.InvokeRequired)
                                        {
                                            AddNodeToTreeView dlg = treenode.Nodes[0].Nodes.Add;
                                            treenode.TreeView.Invoke(dlg, new object[] {node});
                                        }
                                        else
                                        {
                                            treenode.Nodes[0].Nodes.Add(node);
                                        }
                                    }
                                    else if (subType == CONDITION)
                                    {
                                        if (treenode.TreeView.InvokeRequired)
                                        {
                                            AddNodeToTreeView dlg = treenode.Nodes[0].Nodes.Add;
                                            treenode.TreeView.Invoke(dlg, new object[] {node});
                                        }
                                        else
                                        {
                                            treenode.Nodes[0].Nodes.Add(node);
                                        }
                                    }
                                    else if (subType == ACTION)
                                    {
                                        if (treenode.TreeView.InvokeRequired)
                                        {
                                            AddNodeToTreeView dlg = treenode.Nodes[1].Nodes.Add;
                                            treenode.TreeView.Invoke(dlg, new object[] {node});
                                        }
                                        else
                                        {
                                            treenode.Nodes[1].Nodes.Add(node);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                ShowException(exception);
            }
        }


        private void LoadConfigGroups()
        {
            _xmlDoc.SelectNodes("/mControlDatabase/ConfigGroups/ConfigGroup", _nsmgr);
        }

        /// <summary>
        /// Fills _irDictionary with IRCommand objects keyed by their ID text. When an ID occurs
        /// more than once, the first command read is kept and later ones are ignored, so no
        /// duplicate-key exception is raised.
        /// </summary>
        private void LoadIRCommands()
        {
            XmlNodeList xlCommand = _xmlDoc.SelectNodes("/mControlDatabase/Commands/Command", _nsmgr);
            foreach (XmlNode xmlNode in xlCommand)
            {
                string id = xmlNode[ID].InnerText;
                string name = xmlNode[NAME].InnerText;
                IRCommand cmd = new IRCommand(id, name);

                if (!_irDictionary.Contains(id))
                    _irDictionary.Add(id, cmd);
            }
        }

        /// <summary>
        /// Uses only the first mce-triggers element and splits its text on '|'. For example,
        /// "A|B|C" gives three entries, and an empty text gives one empty string. If the element is
        /// missing, xlSystemItems[0] is null and the call throws.
        /// </summary>
        private void LoadMCETriggers()
        {
            XmlNodeList xlSystemItems = _xmlDoc.SelectNodes("/mControlDatabase/SystemItems/mce-triggers", _nsmgr);
            MCETriggers = xlSystemItems[0].InnerText.Split('|');
        }

        /// <summary>
        /// Works the same way as LoadMCETriggers, but reads the msas-action element into
        /// MCEActions.
        /// </summary>
        private void LoadMCEActions()
        {
            XmlNodeList xlSystemItems = _xmlDoc.SelectNodes("/mControlDatabase/SystemItems/msas-action", _nsmgr);
            MCEActions = xlSystemItems[0].InnerText.Split('|');
        }

        /// <summary>
        /// The sunrise and sunset values are stored as the raw element text, with no parsing, so
        /// their format is whatever the server sends.
        /// </summary>
        private void LoadSunsetSunRise()
        {
            XmlNodeList xlTime = _xmlDoc.SelectNodes("/mControlDatabase/SystemItems/SunRiseTime", _nsmgr);
            SunriseTime = xlTime[0].InnerText;
            xlTime = _xmlDoc.SelectNodes("/mControlDatabase/SystemItems/SunSetTime", _nsmgr);
            SunsetTime = xlTime[0].InnerText;
        }

        /// <summary>
        /// Turns off AllowNew on each table's default view, so grids bound to these views do not
        /// offer a blank row for adding records. Nothing is done while disconnected.
        /// </summary>
        private void DisableNewRowAdd()
        {
            if (_connected)
            {
                foreach (DataTable dt in _dsXML.Tables)
                {
                    dt.DefaultView.AllowNew = false;
                }
            }
        }

        //TreeView:= Zones
        //Just the zones firstlevel
        private TreeNode GetSecondLevelNode(string id, string nodeType, TreeView tView)
        {
            // Only the children of the first root node are searched, so the tree must hold a
            // single top-level section node. A match needs both the element name and the ID text
            // to agree. The result is null when nothing matches.
            foreach (TreeNode node in tView.Nodes[0].Nodes)
            {
                XmlNode xNode = (XmlNode) node.Tag;
                if (xNode.Name == nodeType && xNode[ID].InnerText == id)
                {
                    return node;
                }
            }

            return null;
        }

        //TreeView:= Macros
        //only used by macro
        private TreeNode GetThirdLevelNode(string id, string zoneid, TreeView tView)
        {
            // Finds the zone node whose ID text equals zoneid, then finds the macro under it whose
            // ID text equals id. If no zone and macro pair matches, the result is null.
            foreach (TreeNode zoneNode in tView.Nodes[0].Nodes)
            {
                XmlNode xN = (XmlNode) zoneNode.Tag;
                if (xN[ID].InnerText == zoneid)
                {
                    foreach (TreeNode macroNode in zoneNode.Nodes)
                    {
                        xN = (XmlNode) macroNode.Tag;
                        if (xN[ID].InnerText == id)
                        {
                            return macroNode;
                        }
                    }
                }
            }

            return null;
        }

        //This works in a depth first search to find a node in any level of the tree
        private TreeNode FindTreeNode(string id, string name, TreeNodeCollection tView)
        {
            // The tree is searched depth first, so the first match in pre-order is returned: a
            // node is checked before its children, and its children before its next sibling.
            TreeNode t;

            foreach (TreeNode node in tView)
            {
                XmlNode xN;
                // Folder nodes such as Triggers and Actions carry a string Tag rather than an
                // XmlNode. They are never matched themselves, but their children are still
                // searched.
                if (node.Tag is XmlNode)
                    xN = (XmlNode) node.Tag;
                else
                    xN = null;

                if (xN != null && xN[ID].InnerText == id && xN.Name == name)
                {
                    return node;
                }

                // An exception raised while searching a subtree is written to the console, and the
                // search goes on with the next sibling instead of failing.
                try
                {
                    if (node.Nodes.Count > 0)
                    {
                        t = FindTreeNode(id, name, node.Nodes);

                        if (t != null)
                            return t;
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                }
            }

            return null;
        }

        /// <summary>
        /// Adds one tree node for each child element whose ID parses to zero or more, so entries
        /// with negative IDs stay hidden. int.Parse throws if a child has no ID element or a
        /// non-numeric one.
        /// </summary>
        private void SetChildNodes(TreeNode pNode, XmlNode pXmlNode)
        {
            foreach (XmlNode node in pXmlNode.ChildNodes)
            {
                TreeNode cNode = null;
                if (int.Parse(node[ID].InnerText) >= 0)
                {
                    cNode = new TreeNode(GetXmlNodeName(node));
                    cNode.Tag = node;
                    pNode.Nodes.Add(cNode);
                }
                if (cNode == null)
                    continue;
                // Under ConfigGroups, a node whose visible element is "false" is added and then
                // removed at once, so it never appears in the tree. bool.Parse throws if the
                // element is missing or holds other text.
                if (pNode.Text == "ConfigGroups" && !bool.Parse(node["visible"].InnerText))
                {
                    cNode.Remove();
                }
                // Each macro gets a Triggers folder at index 0 and an Actions folder at index 1.
                // LoadConstituents relies on these exact positions when it places triggers,
                // conditions and actions.
                if (pNode.Text == MACROS)
                {
                    TreeNode ct = new TreeNode(TRIGGERS);
                    ct.Tag = TRIGGERS;
                    cNode.Nodes.Add(ct);
                    TreeNode ca = new TreeNode(ACTIONS);
                    ca.Tag = ACTIONS;
                    cNode.Nodes.Add(ca);
                }
            }
        }

        /// <summary>
        /// Returns the text of the first child element named NAME, or null when there is none; the
        /// tree node then gets no text.
        /// </summary>
        private string GetXmlNodeName(XmlNode xmlNode)
        {
            foreach (XmlNode nodeEA in xmlNode.ChildNodes)
            {
                if (nodeEA.Name == NAME)
                {
                    return nodeEA.InnerText;
                }
            }
            return null;
        }

        #region Delete

        /// <summary>
        /// Shared handler for row deletions. While the tmRejectChanges timer is enabled, further
        /// deletions return at once without a prompt. A confirmed delete is queued on the thread
        /// pool with the row's ID string, so the server call does not block the UI thread. A
        /// declined delete enables the timer instead.
        /// </summary>
        private void CommonRowDeleting(string item, WaitCallback deleteCB, string id)
        {
            lock (tmRejectChanges)
            {
                if (tmRejectChanges.Enabled)
                    return;
            }
            string msg = string.Format("Delete {0}", item);
            DialogResult result = MessageBox.Show(this, msg + "?", msg, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (result == DialogResult.Yes)
            {
                ThreadPool.QueueUserWorkItem(deleteCB, id);
            }
            else
            {
                tmRejectChanges.Enabled = true;
            }
        }

        /// <summary>
        /// Each RowDeleting handler passes the deleted row's ID column as a string, which the
        /// chosen delete routine later converts back to an int.
        /// </summary>
        private void Zone_RowDeleting(object sender, DataRowChangeEventArgs e)
        {
            CommonRowDeleting(ZONE, DeleteZone, e.Row[ID].ToString());
        }

        private void Device_RowDeleting(object sender, DataRowChangeEventArgs e)
        {
            CommonRowDeleting(DEVICE, DeleteDevice, e.Row[ID].ToString());
        }

        private void Macro_RowDeleting(object sender, DataRowChangeEventArgs e)
        {
            CommonRowDeleting(MACRO, DeleteMacro, e.Row[ID].ToString());
        }

        private void Action_RowDeleting(object sender, DataRowChangeEventArgs e)
        {
            CommonRowDeleting(ACTION, DeleteAction, e.Row[ID].ToString());
        }

        /// <summary>
        /// Runs on a thread-pool thread. The server is asked first whether the device may be
        /// deleted. If not, tmRejectChanges is enabled and the reason is shown. userInitiated is
        /// set only after the server delete call returns. Any exception, including a bad ID string,
        /// ends in a generic error message.
        /// </summary>
        private void DeleteDevice(object args)
        {
            try
            {
                int id = IdStrToInt(args as string);

                if (_mServer.IsDeleteDeviceAllowed(id))
                {
                    _mServer.DeleteDevice(id);
                    userInitiated = true;
                }
                else
                {
                    tmRejectChanges.Enabled = true;
                    string err =
                        "This device is associated with one or more macros and cannot be deleted. \nPlease edit your macro settings before deleting this device.";

                    MessageBox.Show(this, err);
                }
            }
            catch
            {
                MessageBox.Show("Error deleting device");
            }
        }

        /// <summary>
        /// Same flow as DeleteDevice, using the zone checks, with an early return when the zone is
        /// still referenced by macros.
        /// </summary>
        private void DeleteZone(object zoneIdStr)
        {
            try
            {
                int id = IdStrToInt(zoneIdStr as string);

                if (!_mServer.IsDeleteZoneAllowed(id))
                {
                    tmRejectChanges.Enabled = true;
                    string err =
                        "This Zone is associated with one or more macros and cannot be deleted. \nPlease edit your macro settings before deleting this zone.";

                    MessageBox.Show(this, err);
                    return;
                }

                _mServer.DeleteZone(id);
                userInitiated = true;
            }
            catch
            {
                MessageBox.Show("Error deleting zone");
            }
        }

        /// <summary>
        /// Convert.ToInt32 parses the ID string, so a non-numeric value throws a FormatException,
        /// which is shown together with any server error.
        /// </summary>
        private void DeleteMacro(object args)
        {
            try
            {
                _mServer.DeleteMacro(Convert.ToInt32(args));
                userInitiated = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.ToString());
            }
        }

        private void DeleteAction(object args)
        {
            try
            {
                _mServer.DeleteAction(Convert.ToInt32(args));
                userInitiated = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.ToString());
            }
        }

        /// <summary>
        /// Unlike device and zone deletion, this path asks the server no permission question before
        /// deleting.
        /// </summary>
        private void DeleteTrigger(object args)
        {
            try
            {
                _mServer.DeleteTrigger(Convert.ToInt32(args));
                userInitiated = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.ToString());
            }
        }

        private void DeleteCondition(object args)
        {
            try
            {
                _mServer.DeleteCondition(Convert.ToInt32(args));
                userInitiated = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.ToString());
            }
        }

        #endregion

        #endregion

        #region Events

        /// <summary>
        /// Dispose(true) tears down the form and its controls directly, instead of going through
        /// Close.
        /// </summary>
        private void miExit_Click(object sender, EventArgs e)
        {
            Dispose(true);
        }

        /// <summary>
        /// A new connection is attempted only when no server object exists, so a repeated click
        /// while connected does nothing.
        /// </summary>
        private void miConnect_Click(object sender, EventArgs e)
        {
            try
            {
                if (_mServer == null)
                {
                    ConnectToServer();
                    LoadData();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.ToString());
            }
        }

        private void miDisconnect_Click(object sender, EventArgs e)
        {
            DisconnectFromMServer();
        }

        private void menuItem1_Click(object sender, EventArgs e)
        {
            // The save dialog opens at the application's executable path, and it is shown modally.
            sfdExportToXML.InitialDirectory = Application.ExecutablePath;
            sfdExportToXML.ShowDialog();
        }

        #region Message processing

        /// <summary>
        /// Reads the fields of a device message into out parameters. Every output starts as null,
        /// and each child of the document's first node fills the parameter that matches its element
        /// name. Names with no matching case are ignored, a repeated element overwrites the earlier
        /// value, and any field absent from the message stays null. The root element has to be the
        /// document's first child: with an XML declaration in front of it, the loop finds no
        /// elements.
        /// </summary>
        private void GetDeviceInfo(XmlDocument xDoc, out string id, out string name, out string zoneid, out string order,
                                   out string devimg, out string current_status, out string module, out string address,
                                   out string dprotocol, out string adapter, out string aprotocol, out string notifyflags,
                                   out string visible, out string options)
        {
            name = null;
            id = null;
            // This chain copies the null value of name into every remaining output, which
            // satisfies the rule that each out parameter must be assigned before the method
            // returns.
            options = name = zoneid = order = devimg = current_status = module = address = dprotocol = adapter =
                                                                              aprotocol = notifyflags = visible = name;
            foreach (XmlNode node in xDoc.FirstChild)
            {
                switch (node.Name)
                {
                case ID:
                    id = node.InnerText;
                    break;
                case NAME:
                    name = node.InnerText;
                    break;
                case "zoneid":
                    zoneid = node.InnerText;
                    break;
                case ORDER:
                    order = node.InnerText;
                    break;
                case "devimg":
                    devimg = node.InnerText;
                    break;
                case "status":
                    current_status = node.InnerText;
                    break;
                case "module":
                    module = node.InnerText;
                    break;
                case "address":
                    address = node.InnerText;
                    break;
                case "dprotocol":
                    dprotocol = node.InnerText;
                    break;
                case "adapter":
                    adapter = node.InnerText;
                    break;
                case "notifyflags":
                    notifyflags = node.InnerText;
                    break;
                case "visible":
                    visible = node.InnerText;
                    break;
                case "options":
                    options = node.InnerText;
                    break;
                }
            }
        }

        /// <summary>
        /// Same pattern as GetDeviceInfo, reading only the ID, NAME and ORDER elements; any of them
        /// that is missing stays null.
        /// </summary>
        private void GetZoneInfo(XmlDocument xDoc, out string id, out string name, out string order)
        {
            name = null;
            id = null;
            name = order = name;
            foreach (XmlNode node in xDoc.FirstChild)
            {
                if (node.Name == ID)
                {
                    id = node.InnerText;
                }
                else if (node.Name == NAME)
                {
                    name = node.InnerText;
                }
                else if (node.Name == ORDER)
                {
                    order = node.InnerText;
                }
            }
        }

        /// <summary>
        /// Reads macro fields by element name in the same way. For example, a root whose children
        /// are an ID element holding 4 and an enabled element holding true yields id "4" and
        /// enabled "true", with every other output left null.
        /// </summary>
        private void GetMacroInfo(XmlDocument xDoc, out string id, out string name, out string order, out string zoneid,
                                  out string triggers, out string enabled, out string status)
        {
            name = null;
            id = null;
            name = order = zoneid = triggers = enabled = status = name;
            foreach (XmlNode node in xDoc.FirstChild)
            {
                switch (node.Name)
                {
                case ID:
                    id = node.InnerText;
                    break;
                case NAME:
                    name = node.InnerText;
                    break;
                case ORDER:
                    order = node.InnerText;
                    break;
                case "zoneid":
                    zoneid = node.InnerText;
                    break;
                case "triggers":
                    triggers = node.InnerText;
                    break;
                case "enabled":
                    enabled = node.InnerText;
                    break;
                case "status":
                    status = node.InnerText;
                    break;
                }
            }
        }

        /// <summary>
        /// The action type comes from the "action-type" element, and the command text is returned
        /// unparsed.
        /// </summary>
        private void GetActionInfo(XmlDocument xDoc, out string id, out string name, out string macroid, out string acttype,
                                   out string enabled, out string order, out string command)
        {
            name = null;
            id = null;
            name = macroid = acttype = enabled = order = command = name;
            foreach (XmlNode node in xDoc.FirstChild)
            {
                switch (node.Name)
                {
                case ID:
                    id = node.InnerText;
                    break;
                case NAME:
                    name = node.InnerText;
                    break;
                case "macroid":
                    macroid = node.InnerText;
                    break;
                case "action-type":
                    acttype = node.InnerText;
                    break;
                case "command":
                    command = node.InnerText;
                    break;
                case "enabled":
                    enabled = node.InnerText;
                    break;
                case ORDER:
                    order = node.InnerText;
                    break;
                }
            }
        }

        /// <summary>
        /// Links the trigger to its macro through the "macroid" element, the same element name the
        /// action reader uses.
        /// </summary>
        private void GetTriggerInfo(XmlDocument xDoc, out string id, out string name, out string macid, out string order,
                                    out string enabled)
        {
            name = null;
            id = null;
            name = macid = order = enabled = name;
            foreach (XmlNode node in xDoc.FirstChild)
            {
                switch (node.Name)
                {
                case ID:
                    id = node.InnerText;
                    break;
                case NAME:
                    name = node.InnerText;
                    break;
                case "macroid":
                    macid = node.InnerText;
                    break;
                case ORDER:
                    order = node.InnerText;
                    break;
                case "enabled":
                    enabled = node.InnerText;
                    break;
                }
            }
        }

        /// <summary>
        /// Reads the condition's owning trigger from "triggerid" and returns its type and condition
        /// text as raw strings.
        /// </summary>
        private void GetConditionInfo(XmlDocument xDoc, out string id, out string name, out string trigid, out string ctype,
                                      out string condstr)
        {
            name = null;
            id = null;
            name = trigid = ctype = condstr = name;
            foreach (XmlNode node in xDoc.FirstChild)
            {
                switch (node.Name)
                {
                case ID:
                    id = node.InnerText;
                    break;
                case NAME:
                    name = node.InnerText;
                    break;
                case "triggerid":
                    trigid = node.InnerText;
                    break;
                case "condition-type":
                    ctype = node.InnerText;
                    break;
                case "condition":
                    condstr = node.InnerText;
                    break;
                }
            }
        }

        #endregion

        #region Server connect

        //Handles message receiving from mServer through callback
        private void On_mServerEvent(AuServerEventMsg args)
        {
            ThreadPool.QueueUserWorkItem(ProcessServerEvent, args);
        }

        //This method checks the message in serial order, doesn't honor message priority
        private void ProcessServerEvent(object args)
        {
            // Pool threads hand the message to the UI thread through Invoke. Invoke blocks the
            // pool thread until the handler finishes, and every tree and grid update then happens
            // on the thread that owns the controls.
            if (Controls[0].InvokeRequired)
            {
                WaitCallback d = ProcessServerEvent;
                Invoke(d, new[] {args});
                return;
            }

            AuServerEventMsg e = args as AuServerEventMsg;

            ProcessServerEventDelegate pAction = null;

            // SHUTTING_DOWN is handled on the spot by disconnecting and telling the user. Every
            // other known reason picks a handler, and reasons with no case are ignored.
            switch (e.Reason)
            {
            case AuServerEventReason.SHUTTING_DOWN:
                DisconnectFromMServer();
                MessageBox.Show(Owner, "The mServer has been shutdown. No further automation is possible");
                break;
            case AuServerEventReason.INSERT_DEVICE:
                pAction = Process_InsertDevice;
                break;
            case AuServerEventReason.INSERT_ZONE:
                pAction = Process_InsertZone;
                break;
            case AuServerEventReason.INSERT_MACRO:
                pAction = Process_InsertMacro;
                break;
            case AuServerEventReason.INSERT_ACTION:
                pAction = Process_InsertAction;
                break;
            case AuServerEventReason.INSERT_TRIGGER:
                pAction = Process_InsertTrigger;
                break;
            case AuServerEventReason.INSERT_CONDITION:
                pAction = Process_InsertCondition;
                break;
            case AuServerEventReason.DELETE_DEVICE:
                pAction = Process_DeleteDevice;
                break;
            case AuServerEventReason.DELETE_ZONE:
                pAction = Process_DeleteZone;
                break;
            case AuServerEventReason.DELETE_MACRO:
                pAction = Process_DeleteMacro;
                break;
            case AuServerEventReason.DELETE_ACTION:
                pAction = Process_DeleteAction;
                break;
            case AuServerEventReason.DELETE_TRIGGER:
                pAction = Process_DeleteTrigger;
                break;
            case AuServerEventReason.DELETE_CONDITION:
                pAction = Process_DeleteCondition;
                break;
            case AuServerEventReason.CHANGE_ZONE:
                pAction = Process_ChangeZone;
                break;
            case AuServerEventReason.CHANGE_DEVICE:
                pAction = Process_ChangeDevice;
                break;
            case AuServerEventReason.CHANGE_MACRO:
                pAction = Process_ChangeMacro;
                break;
            case AuServerEventReason.CHANGE_ACTION:
                pAction = Process_ChangeAction;
                break;
            case AuServerEventReason.CHANGE_TRIGGER:
                pAction = Process_ChangeTrigger;
                break;
            case AuServerEventReason.CHANGE_CONDITION:
                pAction = Process_ChangeCondition;
                break;
            case AuServerEventReason.CHANGE_BULK:
                pAction = Process_ChangeBulk;
                break;
            case AuServerEventReason.INSERT_COMMAND:
                pAction = Process_InsertCommand;
                break;
            default:
                break;
            }
            // The message text is parsed only for reasons that have a handler. A parse failure or
            // an exception in the handler is reported in a message box instead of stopping the UI
            // thread.
            if (pAction != null)
            {
                try
                {
                    XmlDataDocument xDoc = new XmlDataDocument();
                    xDoc.LoadXml(e.Message);
                    pAction(xDoc);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, ex.ToString(), "Server Message", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Assumes _mServer is not null. It disposes the connection and returns the menus, the
        /// _connected flag and the status bar to the disconnected state.
        /// </summary>
        private void CleanConnection()
        {
            _mServer.Dispose();
            _mServer = null;
            miConnect.Enabled = true;
            miDisconnect.Enabled = _connected = false;
            sbStatus.Text = "Disconnected";
        }

        /// <summary>
        /// Does nothing when no server object exists, so repeated calls, such as a shutdown message
        /// followed by the menu item, are harmless.
        /// </summary>
        private void DisconnectFromMServer()
        {
            if (_mServer != null)
            {
                CleanConnection();
                tvZones.Nodes.Clear();
                tvMacros.Nodes.Clear();
                tvConfiguration.Nodes.Clear();

                try
                {
                    // The zone grid is unbound by posting SetDataBinding with a null source to the
                    // grid's thread. The method waits at most 250 ms for that call and ignores any
                    // exception from it.
                    SetDataBinding d = dgZones.SetDataBinding;
                    IAsyncResult iAR = dgZones.BeginInvoke(d, null, string.Empty);

                    iAR.AsyncWaitHandle.WaitOne(250, !iAR.IsCompleted);
                }
                catch
                {
                }

                // The dataset is released and userInitiated is reset only after the bindings are
                // cleared, and then the edit panels are hidden.
                _dsXML = null;

                userInitiated = false;
                gbDevice.Visible = false;
                gbZone.Visible = false;
            }
        }

        /// <summary>
        /// Puts the panels into add-zone mode. The zone view's filter id&gt;=0 hides entries with
        /// negative IDs, matching the rule SetChildNodes uses for the tree, and the grid is bound
        /// to the server's zone list.
        /// </summary>
        private void DisplayZones()
        {
            gbZone.Text = "Add Zone";
            gbDevice.Visible = false;
            gbZone.Visible = true;
            pnlZone.SetButtonsView(AddEditOp.Add);
            _dsXML.Tables[ZONE].DefaultView.RowFilter = "id>=0";
            dgZones.DataSource = _mServer.ZonesList.GetValues();
        }

        /// <summary>
        /// Needs a selected tree node whose Tag is an XML element with a numeric ID; otherwise the
        /// cast or int.Parse throws. It shows the devices of that zone by scanning every server
        /// device: for zone ID 3, only devices whose ZoneID is 3 are bound to the grid.
        /// </summary>
        private void DisplayZone()
        {
            XmlNode node = (XmlNode) tvZones.SelectedNode.Tag;
            gbZone.Visible = true;
            gbDevice.Visible = true;
            gbZone.Text = "Edit Zone";
            pnlZone.SetButtonsView(AddEditOp.Edit);
            pnlDevice.SetButtonsView(AddEditOp.Add);

            int nZoneID = int.Parse(node[ID].InnerText);

            IList<Device> devices = new List<Device>();

            foreach (Device d in _mServer.DevicesList.Values)
            {
                if (d.ZoneID == nZoneID)
                    devices.Add(d);
            }

            dgZones.DataSource = devices;

            pnlZone.ZoneName.Text = tvZones.SelectedNode.Text;
            // The zone ID is placed in the device panel so that a device added next belongs to
            // this zone. The adapter handler is then called directly, with a null event argument,
            // to refresh the fields that depend on the adapter.
            pnlDevice.ZoneID.Text = node[ID].InnerText;
            cbAdapter_SelectedIndexChanged(pnlDevice.Adapter, null);
        }

        #endregion

        #endregion
    }
}
