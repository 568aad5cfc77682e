/*
 * Reads module component definitions from XML elements and writes them back. ComponentWithAttrs
 * copies every attribute of an element into a case-insensitive dictionary and can write the
 * element back as a self-closing tag. ModuleComponent builds on that dictionary to read its label,
 * values, default, message, masked flag and numeric type.
 */
using System;
using DorsaNia.mServer.Api;
using DorsaNia.mHome.Api;
using System.Xml.XPath;
using System.Collections;
using System.Collections.Specialized;

namespace DorsaNia.mServer.Lib
{
	internal abstract class ComponentWithAttrs : IBaseComponent, IToXmlStr
	{
		protected ComponentWithAttrs(XPathNavigator xnav)
		{
			_xmlElementName = xnav.Name;

			XPathNavigator navigator = xnav.Clone();
			// An element without attributes throws here. LoadFromXml checks for attributes first.
			if (!navigator.MoveToFirstAttribute())
				throw new ArgumentException(string.Format("ComponentWithAttrs: couldn't move to first attribute of element:\n\t{0}", xnav.OuterXml));

			// The argument true makes lookups ignore case, so two attributes that differ only in
			// case make Add throw.
			_attributes = new System.Collections.Specialized.HybridDictionary(true);
			do
			{
				_attributes.Add(navigator.Name, navigator.Value);
			} while (navigator.MoveToNextAttribute());
		}

		//gets element's attribute value; returns empty string if not found
		public string GetAtrValue(string name)
		{
			if (_attributes.Contains(name))
				return (string)_attributes[name];
			else
				return string.Empty;
		}

		#region IToXmlStr Members

		public string XmlElementName
		{
			get { return _xmlElementName; }
		}

		public string ToXml()
		{
			IPooledBuffer pBuffer = BuffersManager.GetBuffer();
			try
			{
				// The element is written as a self-closing tag, indented two tabs, with each value
				// single-quoted and passed through SrvUtil.GetValidXmlText.
				pBuffer.AppendFormat("\t\t<{0}",XmlElementName);

				IDictionaryEnumerator iter = _attributes.GetEnumerator();
				while (iter.MoveNext())
				{
					pBuffer.AppendFormat(" {0}='{1}'", iter.Key.ToString(), SrvUtil.GetValidXmlText(iter.Value.ToString()));
				}

				pBuffer.Append(" />\n");
				// The string is taken before the finally block returns the buffer to the pool.
				return pBuffer.ToString();
			}
			finally
			{
				BuffersManager.ReleaseBuffer(pBuffer);
			}
		}

		#endregion
		#region Data Members

		private readonly string _xmlElementName;
		private HybridDictionary _attributes;

		#endregion
	}

	internal sealed class ModuleComponent : ComponentWithAttrs, IModuleComponent
	{
		public static IModuleComponent LoadFromXml(XPathNavigator xnav)
		{

			// Returns null for an element without attributes instead of letting the base
			// constructor throw.
			if (xnav.HasAttributes)
				return new ModuleComponent(xnav);

			return null;
		}

		private ModuleComponent(XPathNavigator xnav)
			: base(xnav)
		{
			_label = GetAtrValue("label");
			_pvals = GetAtrValue("values");
			_deflt = GetAtrValue("default");
			_invalidMsg = GetAtrValue("invalidValueMsg");
			string sMasked = GetAtrValue("masked");
			// A missing "masked" attribute means false; any value other than true or false throws.
			_masked = (sMasked.Length > 0) ? bool.Parse(sMasked) : false;
			// Sets _ptype through out, and can set the value type, bounds and invalid-value
			// message through ref, from the type, subType and values attributes.
			NumAttrParser.ParseNumericType(GetAtrValue("type"), GetAtrValue("subType"), _pvals, out _ptype, ref _valType, ref _lower, ref _upper, ref _invalidMsg);
		}

		#region IModuleComponent Members

		public string Label
		{
			get { return _label; }
		}

		public EComponentType CompType
		{
			get { return _ptype; }
		}

		public string CompVals
		{
			get { return _pvals; }
		}

		public string DefaultVal
		{
			get { return _deflt; }
		}

		public string InvalidValueMsg
		{
			get { return _invalidMsg; }
		}

		public bool Masked
		{
			get { return _masked; }
		}

		#endregion
		#region Data Members

		private string _label;
		private string _pvals;
		private string _deflt;
		private string _invalidMsg;
		private EComponentType _ptype;
		private bool _masked;
		/// <summary>
		/// Set only through NumAttrParser.ParseNumericType and left null when it doesn't assign
		/// them.
		/// </summary>
		internal object _lower;
		internal object _upper;
		internal Type _valType;

		#endregion

	}

}
