/*
 * Reads one condition property from an element's attributes and, for numeric properties, parses
 * the values attribute into typed lower and upper bounds. Construct must run before any getter; it
 * reads the attributes and then calls CheckNumericCond, which may strip a type prefix from the
 * stored values string. For non-numeric types the bounds stay null.
 */
using System;
using System.Xml;
using DorsaNia.mHome.Api;

namespace DorsaNia.mControl.Lib
{
	public sealed class ConditionProperty: IWithName
	{
		private string            _propName;
		private string            _allowedOps;
		private EComponentType    _propType;
		private string            _propVals;

		private object            _lower;
		private object            _upper;

		private Type              _valType;

		private bool              _isChangeProp;
		private bool              _isStatusProp;


		public void Construct(XmlNode node)
		{
		_propName = Helper.GetAttribute(node, "name");
		_allowedOps = Helper.GetAttribute(node, "ops");
		// Enum.Parse ignores case here and throws if the type attribute names no EComponentType
		// member.
		_propType = (EComponentType)Enum.Parse(typeof(EComponentType), Helper.GetAttribute(node, "type"), true);
		_propVals = Helper.GetAttribute(node, "values");
		// TryParse leaves the flag false when the attribute is missing or not a boolean.
		bool.TryParse(Helper.GetAttribute(node, "devchg"), out _isChangeProp);
		bool.TryParse(Helper.GetAttribute(node, "devstat"), out _isStatusProp);

		CheckNumericCond();
		} // Construct


		private void CheckNumericCond()
		{
		if (_propType != EComponentType.NUM)
			_lower = _upper = null;
		else
		{
			// check for type information
			string typeInfo;
			// A values string like "double:0.5~9.5" yields typeInfo "System.Double" and values
			// "0.5~9.5"; with no colon, or a colon at position 0, the type falls back to Int32.
			int typeDelimitPos = _propVals.IndexOf(':');
			if (typeDelimitPos > 0)
			{
				// There is an explicitly defined type info.  Use this.
				typeInfo = _propVals.Substring(0, typeDelimitPos);
				_propVals = _propVals.Substring(typeDelimitPos+1);
				// Short names are mapped to full type names; any other name not starting with
				// "System." is passed unchanged to Type.GetType.
				if (!typeInfo.StartsWith("System."))
					switch (typeInfo.ToLower())
					{
					case "int":
						typeInfo = "System.Int32";
						break;
					case "float":
					case "double":
						typeInfo = "System.Double";
						break;
					case "short":
						typeInfo = "System.Int16";
						break;
					case "byte":
						typeInfo = "System.Byte";
						break;
					}
			}
			else
				typeInfo = "System.Int32"; // default to int

			// Splits at the first tilde only, so "1~5~9" gives lower "1" and upper "5~9", which
			// then fails conversion to Int32.
			string[] pieces = _propVals.Split(new char[] { '~' }, 2);
			try
			{
				// Type.GetType returns null for an unknown name, and Convert.ChangeType then
				// raises ArgumentNullException, reported below as an invalid type.
				_valType = Type.GetType(typeInfo);
				_lower = Convert.ChangeType(pieces[0], _valType);
				_upper = Convert.ChangeType(pieces[1], _valType);
			}
			catch(Exception ex)
			{
				_lower = _upper = null;
				// On any failure the bounds are cleared and NumericType becomes the type of
				// Type.Missing before an ArgumentException is thrown.
				_valType = Type.Missing.GetType();
				if (ex is ArgumentNullException)
					throw new ArgumentException(string.Format("[{0}] is an invalid MSIL type.", typeInfo));
				else if (ex is InvalidCastException || ex is FormatException)
					throw new ArgumentException(string.Format("One or more of [{0}] & [{1}] are improperly formattd and not of type [{2}].", pieces[0], pieces[1], typeInfo));
				else
					throw new ArgumentException(string.Format("Invalid setting for values=\"{0}\".", _propVals), ex);
			}
		}
		} // CheckNumericCond

		public string Name
		{
		get { return _propName; }
		} // Name


		public string      AllowedOperations { get { return _allowedOps; } }
		public EComponentType PropType { get { return _propType; } }
		public string      AllowedPropVals { get { return _propVals; } }

		public bool        IsNumeric { get { return _propType == EComponentType.NUM; } }
		public object      LowerVal { get { return _lower; } }
		public object      UpperVal { get { return _upper; } }
		public Type        NumericType { get { return _valType; } }

		public bool        IsChangeProp { get { return _isChangeProp; } }
		public bool        IsStatusProp { get { return _isStatusProp; } }



		/// <summary>
		/// Explicit key for keyed collections; lookups use the property name.
		/// </summary>
		string IHasKey<string>.Key { get { return this.Name; } }

	} // ConditionProperty
} // DorsaNia.mControl.Lib
