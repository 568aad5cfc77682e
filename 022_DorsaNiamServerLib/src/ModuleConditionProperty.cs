/*
 * Loads a condition property from XML attributes and, for numeric properties, works out its value
 * type and range. The constructor reads name, ops, values, devchg and devstat. It then passes
 * type, subType and values to NumAttrParser.ParseNumericType, which fills the type and bounds
 * through its out and ref parameters. A failed parse throws out of the constructor, so LoadFromXml
 * either returns a fully built property or propagates an exception.
 */
using DorsaNia.mHome.Api;
using DorsaNia.mServer.Api;
using System.Xml.XPath;
using System;

namespace DorsaNia.mServer.Lib
{
    static class NumAttrParser
    {
        public static void ParseNumericType(string mainType, string subType, string pvals, out EComponentType ptype, ref Type valType, 
                                            ref object lower, ref object upper, ref string invalidMsg)
        {
            // Enum.Parse ignores case here. It throws ArgumentException for an unknown type name,
            // and that happens outside the try block below.
            ptype = (EComponentType)Enum.Parse(typeof(EComponentType), mainType, true);

            // For any type other than NUM the ref arguments keep whatever the caller passed, so
            // the property's bounds and value type stay at their field defaults of null.
            if(ptype != EComponentType.NUM)
                return;

            lower = upper = null;

            // Short names such as 'int' or 'float' are mapped to framework type names, and an
            // empty subType defaults to Int32. Any other unprefixed name is passed on unchanged to
            // Type.GetType.
            if(subType.Length > 0)
            {
                if( ! subType.StartsWith("System." ) )
                {
                    switch(subType.ToLower())
                    {
                        case "int"  :   subType = "System.Int32";   break;
                        case "float":
                        case "double":  subType = "System.Double";  break;
                        case "short":   subType = "System.Int16";   break;
                        case "byte":    subType = "System.Byte";    break;
                    }
                }
            }
            else
            {
                subType = "System.Int32";
            }

            const string delim      = "~";
            // The split yields at most two parts. For example, '0~100' gives lower 0 and upper 100
            // as Int32 and the message 'Valid values: 0 to 100'. By contrast, '1~2~3' leaves '2~3'
            // as the upper text, and that text fails conversion.
            string[] vals           = pvals.Split(delim.ToCharArray(), 2);

            try
            {
                valType = Type.GetType(subType);
                lower   = Convert.ChangeType(vals[0], valType);
                upper   = Convert.ChangeType(vals[1], valType);
                invalidMsg = string.Format("Valid values: {0} to {1}", lower, upper);
            }
            catch(Exception err)
            {
                lower = upper = null;
                valType = Type.Missing.GetType();
                // Type.GetType returns null for an unknown name, and Convert.ChangeType then
                // throws ArgumentNullException, which is reported as an invalid type. A value such
                // as '5' with no '~' fails on vals[1] and ends in the last, general message.
                if(err is ArgumentNullException)
                    throw new ArgumentException(string.Format("Module Property: [{0}] is an invalid MSIL type.", subType), err);
                else if(err is InvalidCastException || err is FormatException)
                    throw new ArgumentException(string.Format("One or more of [{0}] & [{1}] is improperly formattd and not of type [{2}].", vals[0], vals[1], subType), err);

                throw new ArgumentException(string.Format("Invalid setting for values=\"{0}\".\nYou might be using '-' instead of '{1}'", pvals, delim), err);
            }
        }
    }

    internal sealed class ModuleConditionProperty : ComponentWithAttrs, IModuleCondProperty
    {
        private string              _propName;
        private string              _allowedOps;

        private EComponentType      _ptype;
        private string              _pvals;
        private object              _lower, _upper;
        private Type                _valType;
        private bool                _isChangeProp;
        private bool                _isStatusProp;

        #region ICondiProperty Members
        public static IModuleCondProperty LoadFromXml(XPathNavigator xnav)
        {
            if( xnav.HasAttributes)
                return new ModuleConditionProperty(xnav);
            return null;
        }

        private ModuleConditionProperty(XPathNavigator xnav) : base(xnav)
        {
            // The name is stored upper-cased, and CondPropertyGroup.PropertyExists upper-cases the
            // name it looks up.
            _propName = this.GetAtrValue("name").ToUpper();
            _allowedOps = this.GetAtrValue("ops");
            _pvals = this.GetAtrValue("values");
            // bool.Parse accepts 'true' or 'false' in any case and throws FormatException for
            // anything else.
            _isChangeProp = bool.Parse(this.GetAtrValue("devchg"));
            _isStatusProp = bool.Parse(this.GetAtrValue("devstat"));
            string invalidMsg = null;

            NumAttrParser.ParseNumericType(this.GetAtrValue("type"), this.GetAtrValue("subType"), _pvals, out _ptype, ref _valType, ref _lower, ref _upper, ref invalidMsg);
        }
        #endregion

        #region IModuleCondProperty Members
        public string Name
        {
            get { return _propName; }
        }

        public string AllowedOperations
        {
            get { return _allowedOps; }
        }

        public EComponentType PropType
        {
            get { return _ptype; }
        }

        public string AllowedPropVals
        {
            get { return _pvals; }
        }

        public bool IsNumeric
        {
            get { return this._ptype == EComponentType.NUM; }
        }

        public object LowerVal
        {
            get { return _lower; }
        }

        public object UpperVal
        {
            get { return _upper; }
        }

        public Type NumericType
        {
            get { return _valType; }
        }

        public bool IsChangeProp
        {
            get { return _isChangeProp; }
        }

        public bool IsStatusProp
        {
            get { return _isStatusProp; }
        }
        #endregion
    }
}
