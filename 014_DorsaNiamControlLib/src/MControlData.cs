/*
 * Builds an in-memory copy of the whole system definition from one XML string and keeps it current
 * afterwards. The constructor loads every section in a fixed order into keyed collections, mostly
 * through CreateList, which turns each matching element into a record and files it under that
 * record's key. Later, each AddReplace, Delete and Update method takes a single XML element,
 * parses it into a throwaway record, and uses the record's Id to replace, remove or patch the
 * stored entry. The add and delete methods lock the target collection while they work. Dispose
 * empties the collections without replacing them.
 */
using System;
using System.Collections;
using System.Xml;

namespace DorsaNia.mControl.Lib
{
	/// <summary>
	/// Contains the definition of the system (protocols and components)
	/// </summary>
	internal class MControlData : IDisposable
	{
		
		#region XML constants

		private const string XML_NAMESPACE = "http://dorsania.com/mControl";

		private const string XPATH_ROOT = "/mControlDatabase";

		private const string XPATH_PROTOCOL = "/mControlDatabase/Protocols/protocol";

		private const string XPATH_ADAPTER = "/mControlDatabase/Adapters/adapter";

		private const string XPATH_MODULE = "/mControlDatabase/Modules/module";
		private const string XPATH_MODULEBTNS = "/mControlDatabase/ModuleCommands/group";
		private const string XPATH_MDLCONDPARAMS = "/mControlDatabase/ModuleProps/group";
		private const string XPATH_MDLFIELDPARAMS = "/mControlDatabase/ModuleFields/group";

		private const string XPATH_ZONE = "/mControlDatabase/Zones/Zone";

		private const string XPATH_DEVICE = "/mControlDatabase/Devices/Device";

		private const string XPATH_MACRO = "/mControlDatabase/Macros/Macro";
		private const string XPATH_TRIGGER = "/mControlDatabase/Triggers/Trigger";
		private const string XPATH_CONDITION = "/mControlDatabase/Conditions/Condition";
		private const string XPATH_ACTION = "/mControlDatabase/Actions/Action";

		private const string XPATH_COMMAND = "/mControlDatabase/Commands/Command";

		private const string XPATH_CFGGRP = "/mControlDatabase/ConfigGroups/ConfigGroup";
		private const string XPATH_CFGITEM = "/mControlDatabase/ConfigItems/ConfigItem";

		private const string XPATH_SYSITEMS = "/mControlDatabase/SystemItems";

		private const string XPATH_USERS = "/mControlDatabase/UserAccount";
		
		#endregion
		
		#region Fields

		/// <summary>
		/// Each collection is keyed by the record's IHasKey key: string keys for definitions such
		/// as protocols and adapters, and integer keys for records such as zones and devices.
		/// </summary>
		private mSortedList<string, ProtocolRec> _protocols;
		private mSortedList<string, Adapter> _adapters;
		private mSortedList<string, DeviceModule> _devModules;
		private mSortedList<int, Zone> _zones;
		private mSortedList<int, Device> _devices;
		private mSortedList<int, Macro> _macros;
		private mSortedList<int, MacroTrigger> _macroTriggers;
		private mSortedList<int, TriggerCondition> _triggerConditions;
		private mSortedList<int, MacroAction> _macroActions;
		private mSortedList<int, Command> _commands;
		private mSortedList<int, ConfigGroup> _configGroups;
		private mSortedList<int, ConfigItem> _configItems;
		private mSortedList<string, ModuleCommandsGroup> _cmdUiBtnGrps;
		private mSortedList<string, ModuleCondPropGroup> _condParamsGrps;
		private mSortedList<string, ModuleFieldsGroup> _fieldParamsGrps;
		/// <summary>
		/// Maps each system item name to its value, not to the SystemItem object.
		/// </summary>
		private Hashtable _sysItems;
		private Hashtable _usrAccts;
		
		#endregion
		
		#region Properties

		internal mSortedList<string, ProtocolRec> Protocols
		{
			get
			{
				return _protocols;
			}
		}

		internal mSortedList<string, Adapter> Adapters
		{
			get
			{
				return _adapters;
			}
		}

		internal mSortedList<string, DeviceModule> DeviceModules
		{
			get
			{
				return _devModules;
			}
		}

		internal mSortedList<int, Zone> Zones
		{
			get
			{
				return _zones;
			}
		}

		internal mSortedList<int, Device> Devices
		{
			get
			{
				return _devices;
			}
		}

		internal mSortedList<int, Macro> Macros
		{
			get
			{
				return _macros;
			}
		}

		internal mSortedList<int, MacroTrigger> MacroTriggers
		{
			get
			{
				return _macroTriggers;
			}
		}

		internal mSortedList<int, TriggerCondition> TriggerConditions
		{
			get
			{
				return _triggerConditions;
			}
		}

		internal mSortedList<int, MacroAction> MacroActions
		{
			get
			{
				return _macroActions;
			}
		}

		internal mSortedList<int, Command> Commands
		{
			get
			{
				return _commands;
			}
		}

		internal mSortedList<int, ConfigGroup> ConfigGroups
		{
			get
			{
				return _configGroups;
			}
		}

		internal mSortedList<int, ConfigItem> ConfigItems
		{
			get
			{
				return _configItems;
			}
		}

		internal mSortedList<string, ModuleCommandsGroup> CmdUiBtnGroups
		{
			get
			{
				return _cmdUiBtnGrps;
			}
		}

		internal mSortedList<string, ModuleCondPropGroup> CondParamGroups
		{
			get
			{
				return _condParamsGrps;
			}
		}

		internal mSortedList<string, ModuleFieldsGroup> MdlFieldsGroups
		{
			get
			{
				return _fieldParamsGrps;
			}
		}

		internal Hashtable SystemItems
		{
			get
			{
				return _sysItems;
			}
		}

		internal Hashtable UserAccounts
		{
			get
			{
				return _usrAccts;
			}
		}
		
		#endregion

		#region Constructors

		/// <summary>
		/// Constructs a new instance of the <see cref="MControlData" /> class
		/// </summary>
		internal MControlData(string _mServerXmlData)
		{
			// External resolution is switched off by clearing XmlResolver before parsing. LoadXml
			// throws XmlException on malformed input, and the instance is then never built.
			XmlDataDocument xdata = new XmlDataDocument();
			xdata.XmlResolver = null;
			xdata.LoadXml(_mServerXmlData);
			
			XmlNamespaceManager namespaceManager = new XmlNamespaceManager(xdata.NameTable);
			namespaceManager.AddNamespace("mControl", XML_NAMESPACE);

			XmlNodeList devNodes = xdata.SelectNodes(XPATH_SYSITEMS, namespaceManager);
			_sysItems = new Hashtable(devNodes.Count);
			SystemItem syst;
			// Every child of each SystemItems element becomes one entry. Hashtable.Add is not
			// guarded here, so a repeated name throws ArgumentException and aborts construction.
			foreach(XmlNode nd in devNodes)
			{
				foreach(XmlNode child in nd)
				{
					syst = new SystemItem();
					syst.Construct(child);
					this._sysItems.Add(syst.Name, syst.Value);
				}
			}

			devNodes = xdata.SelectNodes(XPATH_USERS, namespaceManager);
			// The initial capacity is the number of UserAccount elements, not the number of their
			// children; the table grows as needed.
			_usrAccts = new Hashtable(devNodes.Count);
			UserAccount usr;
			foreach(XmlNode nd in devNodes)
			{
				foreach(XmlNode child in nd)
				{
					usr = new UserAccount();
					usr.Construct(child);
					// The initial load stores the whole UserAccount as the value, as AddReplaceUser
					// does, so readers of UserAccounts always see one type.
					this._usrAccts.Add(usr.UserId, usr);
				}
			}

			// Sections load one after another, and a section with no matching elements yields an
			// empty list rather than null.
			devNodes = xdata.SelectNodes(XPATH_PROTOCOL, namespaceManager);			
			this._protocols = this.CreateList<string, ProtocolRec>(devNodes);

			devNodes = xdata.SelectNodes(XPATH_ADAPTER, namespaceManager);
			this._adapters = this.CreateList<string, Adapter>(devNodes);

			devNodes = xdata.SelectNodes(XPATH_MODULE, namespaceManager);
			this._devModules = this.CreateList<string, DeviceModule>(devNodes);

			devNodes = xdata.SelectNodes(XPATH_MODULEBTNS, namespaceManager);
			this._cmdUiBtnGrps = this.CreateList<string, ModuleCommandsGroup>(devNodes);

			devNodes = xdata.SelectNodes(XPATH_MDLCONDPARAMS, namespaceManager);
			this._condParamsGrps = this.CreateList<string, ModuleCondPropGroup>(devNodes);

			devNodes = xdata.SelectNodes(XPATH_MDLFIELDPARAMS, namespaceManager);
			this._fieldParamsGrps = this.CreateList<string, ModuleFieldsGroup>(devNodes);
			// Runs only after every field group is in the list, so each group can resolve
			// references to any other group regardless of document order.
			foreach(ModuleFieldsGroup fg in this._fieldParamsGrps.Values)
			{
				fg.FixRefModules(this._fieldParamsGrps);
			}

			devNodes = xdata.SelectNodes(XPATH_ZONE, namespaceManager);
			this._zones = this.CreateList<int, Zone>(devNodes);

			devNodes = xdata.SelectNodes(XPATH_DEVICE, namespaceManager);
			this._devices = this.CreateList<int, Device>(devNodes);

			devNodes = xdata.SelectNodes(XPATH_MACRO, namespaceManager);
			this._macros = this.CreateList<int, Macro>(devNodes);

			devNodes = xdata.SelectNodes(XPATH_TRIGGER, namespaceManager);
			this._macroTriggers = this.CreateList<int, MacroTrigger>(devNodes);

			devNodes = xdata.SelectNodes(XPATH_CONDITION, namespaceManager);
			this._triggerConditions = this.CreateList<int, TriggerCondition>(devNodes);

			devNodes = xdata.SelectNodes(XPATH_ACTION, namespaceManager);
			this._macroActions = this.CreateList<int, MacroAction>(devNodes);

			devNodes = xdata.SelectNodes(XPATH_COMMAND, namespaceManager);
			this._commands = this.CreateList<int, Command>(devNodes);

			devNodes = xdata.SelectNodes(XPATH_CFGGRP, namespaceManager);
			this._configGroups = this.CreateList<int, ConfigGroup>(devNodes);

			devNodes = xdata.SelectNodes(XPATH_CFGITEM, namespaceManager);
			this._configItems = this.CreateList<int, ConfigItem>(devNodes);
		}
		
		#endregion

		#region Helper functions		

		/// <summary>
		/// Creates one record per node. Value types are built with new TV() and reference types
		/// with Activator.CreateInstance, both through the parameterless constructor. Any exception
		/// from Construct or from adding, such as a missing attribute or a duplicate key, is
		/// swallowed and that node is left out. A bad element therefore shrinks the list instead of
		/// failing the load.
		/// </summary>
		private mSortedList<TK, TV> CreateList<TK, TV>(XmlNodeList xnlst) where TV : IHasKey<TK>, new()
		{
			mSortedList<TK, TV> temp = new mSortedList<TK, TV>(xnlst.Count);
			foreach(XmlNode nd in xnlst)
			{
				try
				{
					TV rec = default(TV) != null ? new TV() : Activator.CreateInstance<TV>();
					rec.Construct(nd);
					temp.Add(rec.Key, rec);
				}
				catch {}
			}

			return temp;
		}

		/// <summary>
		/// Removes any entry with the parsed Id before adding, so an existing zone is swapped for a
		/// new object rather than updated in place. The lock is taken on the list itself, so other
		/// code that reads Zones is coordinated with this only if it locks the same list.
		/// </summary>
		internal void AddReplaceZone(XmlNode node)
		{
			Zone zne;
			lock(this._zones)
			{
				zne = new Zone();
				zne.Construct(node);
				if(this._zones.ContainsKey(zne.Id))
				{
					this._zones.Remove(zne.Id);
				}

				this._zones.Add(zne.Id, zne);
			}
		}

		/// <summary>
		/// A whole Zone is parsed only to get its Id. A node without an id child gives Id 0, so the
		/// zone stored under 0, if there is one, is removed.
		/// </summary>
		internal void DeleteZone(XmlNode node)
		{
			Zone zne;
			lock(this._zones)
			{
				zne = new Zone();
				zne.Construct(node);
				if(this._zones.ContainsKey(zne.Id))
				{
					this._zones.Remove(zne.Id);
				}
			}
		}

		/// <summary>
		/// Uses the same remove-then-add replacement as AddReplaceZone, under a lock on the device
		/// list.
		/// </summary>
		internal void AddReplaceDevice(XmlNode node)
		{
			Device dvc;
			lock(this._devices)
			{
				dvc = new Device();
				dvc.Construct(node);
				if(this._devices.ContainsKey(dvc.Id))
				{
					this._devices.Remove(dvc.Id);
				}

				this._devices.Add(dvc.Id, dvc);
			}
		}

		internal void DeleteDevice(XmlNode node)
		{
			Device dvc;
			lock(this._devices)
			{
				dvc = new Device();
				dvc.Construct(node);
				if(this._devices.ContainsKey(dvc.Id))
				{
					this._devices.Remove(dvc.Id);
				}
			}
		}

		/// <summary>
		/// Macros, triggers, conditions, actions and commands below follow the same lock, parse and
		/// remove-then-add pattern. Each locks its own list, so changes to different lists do not
		/// block each other.
		/// </summary>
		internal void AddReplaceMacro(XmlNode node)
		{
			Macro mcr;
			lock(this._macros)
			{
				mcr = new Macro();
				mcr.Construct(node);
				if(this._macros.ContainsKey(mcr.Id))
				{
					this._macros.Remove(mcr.Id);
				}

				this._macros.Add(mcr.Id, mcr);
			}
		}

		/// <summary>
		/// As in DeleteZone, the full record is parsed only for its Id, and an Id that is not
		/// stored is ignored.
		/// </summary>
		internal void DeleteMacro(XmlNode node)
		{
			Macro mcr;
			lock(this._macros)
			{
				mcr = new Macro();
				mcr.Construct(node);
				if(this._macros.ContainsKey(mcr.Id))
				{
					this._macros.Remove(mcr.Id);
				}
			}
		}

		internal void AddReplaceTrigger(XmlNode node)
		{
			MacroTrigger mrcTrg;
			lock(this._macroTriggers)
			{
				mrcTrg = new MacroTrigger();
				mrcTrg.Construct(node);
				if(this._macroTriggers.ContainsKey(mrcTrg.Id))
				{
					this._macroTriggers.Remove(mrcTrg.Id);
				}

				this._macroTriggers.Add(mrcTrg.Id, mrcTrg);
			}
		}

		internal void DeleteTrigger(XmlNode node)
		{
			MacroTrigger mrcTrg;
			lock(this._macroTriggers)
			{
				mrcTrg = new MacroTrigger();
				mrcTrg.Construct(node);
				if(this._macroTriggers.ContainsKey(mrcTrg.Id))
				{
					this._macroTriggers.Remove(mrcTrg.Id);
				}
			}
		}

		internal void AddReplaceCondition(XmlNode node)
		{
			TriggerCondition trgCnd;
			lock(this._triggerConditions)
			{
				trgCnd = new TriggerCondition();
				trgCnd.Construct(node);
				if(this._triggerConditions.ContainsKey(trgCnd.Id))
				{
					this._triggerConditions.Remove(trgCnd.Id);
				}

				this._triggerConditions.Add(trgCnd.Id, trgCnd);
			}
		}

		internal void DeleteCondition(XmlNode node)
		{
			TriggerCondition trgCnd;
			lock(this._triggerConditions)
			{
				trgCnd = new TriggerCondition();
				trgCnd.Construct(node);
				if(this._triggerConditions.ContainsKey(trgCnd.Id))
				{
					this._triggerConditions.Remove(trgCnd.Id);
				}
			}
		}

		internal void AddReplaceAction(XmlNode node)
		{
			MacroAction mcrAction;
			lock(this._macroActions)
			{
				mcrAction = new MacroAction();
				mcrAction.Construct(node);
				if(this._macroActions.ContainsKey(mcrAction.Id))
				{
					this._macroActions.Remove(mcrAction.Id);
				}

				this._macroActions.Add(mcrAction.Id, mcrAction);
			}
		}

		internal void DeleteAction(XmlNode node)
		{
			MacroAction mcrAction;
			lock(this._macroActions)
			{
				mcrAction = new MacroAction();
				mcrAction.Construct(node);
				if(this._macroActions.ContainsKey(mcrAction.Id))
				{
					this._macroActions.Remove(mcrAction.Id);
				}
			}
		}

		internal void AddReplaceCommand(XmlNode node)
		{
			Command mcrCmd;
			lock(this._commands)
			{
				mcrCmd = new Command();
				mcrCmd.Construct(node);
				if(this._commands.ContainsKey(mcrCmd.Id))
				{
					this._commands.Remove(mcrCmd.Id);
				}

				this._commands.Add(mcrCmd.Id, mcrCmd);
			}
		}

		internal void DeleteCommand(XmlNode node)
		{
			Command mcrCmd;
			lock(this._commands)
			{
				mcrCmd = new Command();
				mcrCmd.Construct(node);
				if(this._commands.ContainsKey(mcrCmd.Id))
				{
					this._commands.Remove(mcrCmd.Id);
				}
			}
		}

		/// <summary>
		/// Only Status is copied onto the stored Device, so references held elsewhere see the
		/// change. An Id that is not stored is ignored.
		/// </summary>
		internal void UpdateDevicStatus(XmlNode node)
		{
			Device dvc = new Device();
			dvc.Construct(node);

			if(this._devices.ContainsKey(dvc.Id))
			{
				Device temp = this._devices[dvc.Id];
				temp.Status = dvc.Status;
			}
		}

		/// <summary>
		/// Works like UpdateDevicStatus: it patches Status on the stored Macro in place and ignores
		/// unknown ids.
		/// </summary>
		internal void UpdateMacroStatus(XmlNode node)
		{
			Macro mcr = new Macro();
			mcr.Construct(node);

			if(this._macros.ContainsKey(mcr.Id))
			{
				Macro temp = this._macros[mcr.Id];
				temp.Status = mcr.Status;
			}
		}

		internal void AddReplaceUser(XmlNode node)
		{
			UserAccount usr;
			// Locks the Hashtable's SyncRoot rather than the table object. The entry is keyed by
			// UserId and replaced whole.
			lock(this._usrAccts.SyncRoot)
			{
				usr = new UserAccount();
				usr.Construct(node);
				if(this._usrAccts.ContainsKey(usr.UserId))
				{
					this._usrAccts.Remove(usr.UserId);
				}

				this._usrAccts.Add(usr.UserId, usr);
			}
		}

		/// <summary>
		/// Parses a full UserAccount to obtain UserId, then removes that entry under the same
		/// SyncRoot lock as AddReplaceUser. An unknown id is ignored.
		/// </summary>
		internal void DeleteUser(XmlNode node)
		{
			UserAccount usr;
			lock(this._usrAccts.SyncRoot)
			{
				usr = new UserAccount();
				usr.Construct(node);
				if(this._usrAccts.ContainsKey(usr.UserId))
				{
					this._usrAccts.Remove(usr.UserId);
				}
			}
		}
		#endregion

		#region IDisposable Members

		/// <summary>
		/// Clears contents only, so each property keeps returning the same collection, now empty.
		/// Calling it twice just clears collections that are already empty.
		/// </summary>
		public void Dispose()
		{
			if(this._adapters != null)
				this._adapters.Clear();

			if(this._devModules != null)
				this._devModules.Clear();

			if (this._zones != null)
				this._zones.Clear();

			if(this._devices != null)
				this._devices.Clear();

			if(this._macros != null)
				this._macros.Clear();
			if(this._macroTriggers != null)
				this._macroTriggers.Clear();
			if(this._macroActions != null)
				this._macroActions.Clear();

			if(this._commands != null)
				this._commands.Clear();

			if(this._configGroups != null)
				this._configGroups.Clear();
			if(this._configItems != null)
				this._configItems.Clear();

			if(this._sysItems != null)
				this._sysItems.Clear();
			if(this._usrAccts != null)
				this._usrAccts.Clear();

			if(this._protocols != null)
				this._protocols.Clear();
		}
		#endregion
	}
}
