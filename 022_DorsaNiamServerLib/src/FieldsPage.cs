/*
 * Loads a `group` node of module fields into an address tab, which is required, and an options
 * tab, which is optional. A tab either takes the `refgrp` attribute and shares the collection of a
 * group already in mServerManager.ModuleFieldsList, or builds its own collection from its child
 * component nodes. An address collection holds at most 3 components and an options collection at
 * most 9. ToXml writes a shared tab back as a `refgrp` reference and an owned tab in full, so the
 * output can be loaded again the same way.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml.XPath;

using DorsaNia.mHome.Api;
using DorsaNia.mServer.Api;

namespace DorsaNia.mServer.Lib {
	internal sealed class FieldsPage : IModuleFields {
		/// <summary>
		/// Returns null for a node without attributes. It throws ApplicationException when the
		/// `address` child is missing; a missing `options` child just leaves ModuleOptions null.
		/// </summary>
		public static IModuleFields LoadFromXml(XPathNavigator xnav) {
			if(xnav.HasAttributes) {
				FieldsPage page = new FieldsPage(xnav.GetAttribute("name", xnav.NamespaceURI));
				string[] compNames = new string[] { "address", "options" };
				foreach(string compName in compNames) {
					XPathNodeIterator iter = xnav.Select(compName);
					if(iter.MoveNext()) {
						LoadTab(page, iter.Current, compName == compNames[0]);
					} else if(compName == compNames[0]) {
						throw
							new ApplicationException(string.Format("Missing <{0} ...> node for one of the <ModuleFields><group ...> nodes", compName));
					}
				}
				return page;
			} else {
				return null;
			}
		}

		/// <summary>
		/// The name is upper-cased, so the output never keeps the casing from the XML.
		/// </summary>
		private FieldsPage(string name) {
			this._name = name.ToUpper();
		}
		/// <summary>
		/// A tab is stored, together with its refgrp name (empty when the tab owns its collection),
		/// only when loading produced a collection.
		/// </summary>
		private static void LoadTab(FieldsPage page, XPathNavigator xnav, bool isMain) {
			string refGrp;
			IModuleAddrOrOpts addrOpts = FieldsCollection.LoadFromXml(xnav, isMain, out refGrp);
			if(addrOpts != null) {
				if(isMain) {
					page._refAddrGrp = refGrp;
					page._address = (IModuleAddress)addrOpts;
				} else {
					page._refOptsGrp = refGrp;
					page._options = (IModuleOptions)addrOpts;
				}
			}
		}

		#region private classes
		abstract class FieldsCollection : IModuleAddrOrOpts {
			/// <summary>
			/// A refgrp must name a group already loaded into ModuleFieldsList. The collection
			/// returned is that group's own object, so the two groups share it.
			/// </summary>
			public static IModuleAddrOrOpts LoadFromXml(XPathNavigator xnav, bool isMain, out string refGrp) {
				refGrp = xnav.GetAttribute("refgrp", xnav.NamespaceURI);
				if(refGrp.Length > 0) {
					IModuleFields all = mServerManager.ModuleFieldsList[refGrp];
					return !isMain ? (IModuleAddrOrOpts)all.ModuleOptions : all.ModuleAddress;
				} else {
					FieldsCollection col;
					if(isMain) {
						int enrollTimeOut = 0, unenrollTimeOut = 0;
						string joiner = xnav.GetAttribute("addressPartsJoiner", xnav.NamespaceURI);
						// TryParse leaves a timeout at 0 when the attribute is missing or isn't an
						// integer.
						int.TryParse(xnav.GetAttribute("enrollTimeout", xnav.NamespaceURI), out enrollTimeOut);
						int.TryParse(xnav.GetAttribute("unenrollTimeout", xnav.NamespaceURI), out unenrollTimeOut);
						string invAddrMsg = string.Empty;
						XPathNodeIterator invAddrMsgIter = xnav.Select("invalidAddrMsg");
						if(invAddrMsgIter.MoveNext()) {
							invAddrMsg = invAddrMsgIter.Current.Value;
						}
						col = new FullAddressCollection(xnav.Name, joiner, enrollTimeOut, unenrollTimeOut, invAddrMsg);
					} else {
						col = new OptionsCollection(xnav.Name, string.Empty);
					}
					// Walks the tab's child elements. Children for which
					// ModuleComponent.LoadFromXml returns null, such as the `invalidAddrMsg` text
					// node read above, are skipped.
					if(xnav.MoveToFirstChild()) {
						do {
							IModuleComponent comp = ModuleComponent.LoadFromXml(xnav);
							if(comp != null) {
								col.AddComponent(comp);
							}
						} while(xnav.MoveToNext());
					}
					return col;
				}
			}

			protected FieldsCollection(string name, string invalidMsg) {
				this._name = name;
				this._invalidMsg = invalidMsg;
			}
			/// <summary>
			/// Each concrete collection overrides this with its limit; AddComponent reads it only
			/// once the list already holds a component.
			/// </summary>
			public virtual int MaxComponents {
				get {
					throw new Exception("Must override");
				}
			}

			protected virtual string Opening {
				get {
					return string.Format("<{0}>\n", Name);
				}
			}

			#region IToXmlStr Members
			public string XmlElementName {
				get {
					return this.Name;
				}
			}

			/// <summary>
			/// A collection with no components writes nothing at all, not even an empty element.
			/// </summary>
			public string ToXml() {
				if(this._components == null) {
					return string.Empty;
				}
				IPooledBuffer buffer = BuffersManager.GetBuffer();
				try {
					buffer.Append(Opening);
					foreach(IModuleComponent comp in this._components) {
						buffer.Append(comp.ToXml());
					}
					buffer.AppendFormat("</{0}>\n", XmlElementName);
					return buffer.ToString();
				} finally {
					BuffersManager.ReleaseBuffer(buffer);
				}
			}
			#endregion
			/// <summary>
			/// The list is created on the first add. After that, the count is checked against the
			/// limit before each add, so with the address limit of 3 the fourth component throws.
			/// </summary>
			public void AddComponent(IModuleComponent component) {
				if(this._components == null) {
					this._components = new List<IModuleComponent>();
				} else if(this._components.Count == MaxComponents) {
					throw
						new ApplicationException(string.Format("Cant have more than {0} components per page tab.", MaxComponents));
				}
				this._components.Add(component);
			}

			#region IModuleAddress Members

			public string Name {
				get {
					return this._name;
				}
			}
			public virtual string AddressJoiner {
				get {
					return string.Empty;
				}
			}
			public virtual int EnrollTimeout {
				get {
					return 0;
				}
			}
			public virtual int UnenrollTimeout {
				get {
					return 0;
				}
			}
			public virtual string InvalidAddressMsg {
				get {
					return this._invalidMsg;
				}
			}
			public IList<IModuleComponent> Components {
				get {
					return this._components;
				}
			}
			#endregion

			private string _name;
			private string _invalidMsg;
			private List<IModuleComponent> _components;
		}
		class FullAddressCollection : FieldsCollection, IModuleAddress {
			public override int MaxComponents {
				get {
					return 3;
				}
			}
			internal FullAddressCollection(string name, string addressJoiner, int enrollTimeout, int unenrollTimeout, string errMsg)
				: base(name, errMsg) {
				this._addressJoiner = addressJoiner;
				this._enrollTimeout = enrollTimeout;
				this._unenrollTimeout = unenrollTimeout;
			}

			#region IModuleAddress Members
			/// <summary>
			/// Emits the joiner, the timeouts and the invalidAddrMsg child in the same form that
			/// LoadFromXml reads them back.
			/// </summary>
			protected override string Opening {
				get {
					return
						string.Format("<{0} addressPartsJoiner='{1}' enrollTimeout='{2}' unenrollTimeout='{3}'>\n\t\t<{4}>{5}</{4}>\n",
						Name, SrvUtil.GetValidXmlText(this._addressJoiner), this._enrollTimeout, this._unenrollTimeout,
						"invalidAddrMsg", SrvUtil.GetValidXmlText(base.InvalidAddressMsg));
				}
			}

			public override string AddressJoiner {
				get {
					return this._addressJoiner;
				}
			}
			public override int EnrollTimeout {
				get {
					return this._enrollTimeout;
				}
			}
			public override int UnenrollTimeout {
				get {
					return this._unenrollTimeout;
				}
			}
			#endregion

			private string _addressJoiner;
			private int _enrollTimeout;
			private int _unenrollTimeout;
		}
		class OptionsCollection : FieldsCollection, IModuleOptions {
			public override int MaxComponents {
				get {
					return 9;
				}
			}
			internal OptionsCollection(string name, string errMsg)
				: base(name, errMsg) {
			}
		}
		#endregion
		#region IToXmlStr Members
		public string XmlElementName {
			get {
				return "group";
			}
		}

		/// <summary>
		/// A tab that came from refgrp is written as a self-closing `refgrp` element rather than
		/// its contents, so the reference survives a round trip. The address tab is assumed
		/// non-null, while the options tab is skipped when null.
		/// </summary>
		public string ToXml() {
			IPooledBuffer buffer = BuffersManager.GetBuffer();
			try {
				buffer.AppendFormat("<{0} name='{1}'>\n", XmlElementName, Name);
				if(!string.IsNullOrEmpty(_refAddrGrp)) {
					buffer.AppendFormat("<{0} refgrp='{1}' />\n", _address.XmlElementName, _refAddrGrp);
				} else {
					buffer.Append(_address.ToXml());
				}
				if(_options != null) {
					if(!string.IsNullOrEmpty(_refOptsGrp)) {
						buffer.AppendFormat("<{0} refgrp='{1}' />\n", _options.XmlElementName, _refOptsGrp);
					} else {
						buffer.Append(_options.ToXml());
					}
				}
				buffer.AppendFormat("</{0}>\n", XmlElementName);
				return buffer.ToString();
			} finally {
				BuffersManager.ReleaseBuffer(buffer);
			}
		}
		#endregion

		private string _name, _refAddrGrp, _refOptsGrp;
		private IModuleAddress _address;
		private IModuleOptions _options;

		#region IModuleFields Members

		public string Name {
			get {
				return this._name;
			}
		}

		public IModuleAddress ModuleAddress {
			get {
				return this._address;
			}
		}

		public IModuleOptions ModuleOptions {
			get {
				return this._options;
			}
		}

		#endregion
	}
}
