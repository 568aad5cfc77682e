/*
 * Stands in for adapter drivers that are disabled or cannot be loaded, and builds drivers from XML
 * configuration. LoadFromXml reads one adapter element and loads the named driver class from an
 * assembly in the plugins folder. It falls back to a NullAdapterDriver when loading is disabled,
 * the file is absent, the instance is null or an exception occurs. It then hands the element's
 * aparam children to whichever driver was chosen through SetParameters. The null driver marks
 * itself initialized at startup, but logs an error and returns false for every command. NullDriver
 * lazily supplies one shared instance named "NULL".
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Xml.XPath;
using System.Collections;

using DorsaNia.mHome.Api;
using DorsaNia.mServer.Api;

namespace DorsaNia.mServer.Lib
{
	/// <summary>
	/// Summary description for NullAdapterDriver.
	/// </summary>
	internal sealed class NullAdapterDriver : AbstractAdapterDriver
	{		
		/// <summary>
		/// Backing store for NullDriver; created on first access and reused afterwards.
		/// </summary>
		private static AbstractAdapterDriver _nullAdapter;		

		#region Properties

		public override string PluginName
		{
			get { return _driverName; }
		}

		public override Version PluginVersion
		{
			get { return _version; }
		}
		#endregion // Properties
		
		#region Members to overide
		public override bool SendCommand(AbstractDevice devrec, string command, int repeatCount)
		{
			// No real driver stands behind this adapter, so every command is logged as an error
			// and reported to the caller as failed.
			mServerManager.LogErr(string.Format("Error in automation command. Driver [{0}] for device [{1}] is not loaded.", devrec.Adapter, devrec.Name));
			return false;
		}

		protected override void InternalSetParams()
		{
			// Could not find the adapter on file system; or adapter was disabled.
		}

		/// <summary>
		/// Setting Initialized lets a disabled or missing adapter pass startup like a loaded one,
		/// without touching any hardware.
		/// </summary>
		protected override void InternalStartup()
		{
			// do an empty startup
			// Always startup and do nothing. Because Could not find the adapter on file system; or adapter was disabled.
			State = EAdapterState.Initialized;
		}

		protected override void InternalShutdown()
		{
			// do an empty stop
		}
		#endregion // Members to overide

		#region XML and instance
		private string _driverName = "NULL";
		/// <summary>
		/// Static, so every null driver reports the same version.
		/// </summary>
		private static Version _version = new Version(1, 5, 0);	

		[SuppressMessage("Microsoft.Security", "CA2136:TransparencyAnnotationsOnTypesMustBeTransparentFxCopRule")]
		public NullAdapterDriver(string baseName)
		{
			// The given base name replaces the "NULL" default; IsLoaded false records that no real
			// driver was loaded.
			_driverName = baseName;
			IsLoaded = false;
		}

		[SuppressMessage("Microsoft.Security", "CA2136:TransparencyAnnotationsOnTypesMustBeTransparentFxCopRule")]
		public static AbstractAdapterDriver LoadFromXml(XPathNavigator xnav, string pluginsPath)
		{
			AbstractAdapterDriver adapt = null;
			// An element without attributes yields null, and its aparam children are never read.
			if (xnav.HasAttributes)
			{
				// XPathNavigator.GetAttribute returns an empty string for a missing attribute, so
				// an absent base gives an empty name rather than null.
				string baseName = xnav.GetAttribute("base", xnav.NamespaceURI).ToUpper();
				// Only a load value of "Y", compared without case, enables loading; any other
				// value, or none at all, disables the adapter.
				bool useit = (string.Compare("Y", xnav.GetAttribute("load", xnav.NamespaceURI), true) == 0);
				if (useit)
				{
					string assName = xnav.GetAttribute("assembly", xnav.NamespaceURI);
					string className = xnav.GetAttribute("driver", xnav.NamespaceURI);

					// The assembly attribute is resolved relative to pluginsPath.
					FileInfo fi = new FileInfo(Path.Combine(pluginsPath, assName));
					if (fi.Exists)
					{
						try
						{                            
							// Loads the assembly file and creates className through its default
							// constructor. A load failure or a failed cast to
							// AbstractAdapterDriver is handled by the catch below.
							adapt = (AbstractAdapterDriver)
								AppDomain.CurrentDomain.CreateInstanceFromAndUnwrap(fi.FullName, className);
							if (adapt == null)
							{
								mServerManager.LogErr(String.Format("Error loading the driver [{0}] for adapter [{1}] from [{2}].", className, baseName, fi.FullName));
								adapt = new NullAdapterDriver(baseName);
							}
						}
						catch (Exception ex)
						{
							adapt = new NullAdapterDriver(baseName);
							mServerManager.LogEx(String.Format("Error loading the driver [{0}] for adapter [{1}] from [{2}].", className, baseName, fi.FullName), ex);
						}
					}
					else
					{						
						adapt = new NullAdapterDriver(baseName);                        
						mServerManager.LogErr(String.Format(" % Can't find the driver assembly [{0}] for adapter [{1}]. Loaded NullDriver instead.", fi.FullName, baseName));
                    }
				}
				else
				{
					if (mServerManager._debugLevel >= 5)
						mServerManager.LogDbg(String.Format(" % {0} adapter driver won't be loaded because it is disabled in the xml file.", baseName));

					adapt = new NullAdapterDriver(baseName);
				}

				XPathNodeIterator xiterator = xnav.SelectChildren("aparam", xnav.NamespaceURI);
				// The table is presized to the number of aparam children.
				Hashtable pars = new Hashtable(xiterator.Count, 0.1f);
				while (xiterator.MoveNext())
				{
					XPathNavigator xSubnav = xiterator.Current;
					string name = xSubnav.GetAttribute("name", xSubnav.NamespaceURI);
					string val = xSubnav.GetAttribute("value", xSubnav.NamespaceURI);
					string note = xSubnav.GetAttribute("note", xSubnav.NamespaceURI);
					string pers = xSubnav.GetAttribute("persistent", xSubnav.NamespaceURI);
					// Hashtable.Add throws on a duplicate name, so two aparam elements with the
					// same name make LoadFromXml throw.
					pars.Add(name, new ConfigParam(name, val, note, pers));
				}
				// Parameters are set on the chosen driver, whether real or null, so a null driver
				// still carries its configured values.
				adapt.SetParameters(pars);
			}
			return adapt;
		}

        public static AbstractAdapterDriver NullDriver
        {
            [SuppressMessage("Microsoft.Security", "CA2136:TransparencyAnnotationsOnTypesMustBeTransparentFxCopRule")]
            get
            {
                if (_nullAdapter == null)
                    _nullAdapter = new NullAdapterDriver("NULL");
                return _nullAdapter;
            }
        }
		#endregion 
	}
}
