using System;
using System.Collections.Generic;
using System.Xml;
using DorsaNia.mHome.Api;

namespace DorsaNia.mControl.Lib
{
    public class ParamsHolder
    {
        /// <summary>
        /// Parameters collection
        /// </summary>
        private Dictionary<String, Object> _prmsTbl;

        /// <summary>
        /// Constructs new instance of the ParamsHolder class
        /// </summary>
        public ParamsHolder()
        {
            // Keys are compared through ApiUtil.CaseLessComparer, so "PORT" and "port" refer to
            // the same parameter.
            _prmsTbl = new Dictionary<string, object>(ApiUtil.CaseLessComparer);
        }

        /// <summary>
        /// Adds new parameter to collection
        /// </summary>
        /// <param name="key">Param name</param>
        /// <param name="val">Param value</param>
        public void AddParam(String key, Object val)
        {
            // Dictionary.Add throws on a repeated key, including one that differs only in case.
            _prmsTbl.Add(key, val);
        }

        /// <summary>
        /// Gets parameter value
        /// </summary>
        /// <param name="key">parameter to search</param>
        /// <param name="defaultVal">default value</param>
        /// <returns>parameter value or the default value</returns>
        public String GetParamStr(String key, String defaultVal)
        {
            String val = null;
            if (_prmsTbl != null && _prmsTbl.Count > 0 && _prmsTbl.ContainsKey(key))
            {
                // The cast throws InvalidCastException if a non-string value was stored under this
                // key.
                val = (String)_prmsTbl[key];
            }

            // A key stored with a null value also returns the default.
            return (val != null ? val : defaultVal);
        }

        /// <summary>
        /// Gets boolean parameter
        /// </summary>
        /// <param name="key">parameter to search</param>
        /// <param name="defaultVal">default value</param>
        /// <returns>parameter value or the default value</returns>
        public Boolean GetParamBool(String key, Boolean defaultVal)
        {
            try
            {
                // A missing key yields defaultVal as text, which parses back to itself; text that
                // is not "True" or "False" (in any case) falls to the catch.
                return Boolean.Parse(this.GetParamStr(key, defaultVal.ToString()));
            }
            catch
            {
                return defaultVal;
            }
        }

        /// <summary>
        /// Gets an integer parameter
        /// </summary>
        /// <param name="key">parameter to search</param>
        /// <param name="defaultVal">default value</param>
        /// <returns>parameter value or the default value</returns>
        public int GetParamInt(String key, int defaultVal)
        {
            try
            {
                // A missing key or text that does not parse as an Int32, including overflow,
                // yields defaultVal.
                return Int32.Parse(this.GetParamStr(key, defaultVal.ToString()));
            }
            catch
            {
                return defaultVal;
            }
        }

        #region Overrides

        public override string ToString()
        {
            // Lets derived records that expose a name or an id show it in lists without overriding
            // ToString.
            if (this is IWithName)
                return ((IWithName)this).Name;
            if (this is IWithId)
                return ((IWithId)this).Id.ToString();
            return base.ToString();
        }

        #endregion

        /// <summary>
        /// The base does nothing; derived types override this to read their own XML.
        /// </summary>
        public virtual void Construct(XmlNode node)
        {

        }
    }
}
