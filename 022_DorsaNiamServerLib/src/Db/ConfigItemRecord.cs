/*
 * Holds one configuration setting (group, key, value, access level, type and display data),
 * exposes it through IConfigItem and serialises it to XML. Each instance takes an ID from a static
 * counter guarded by a lock. The two constructors share that counter: a new record takes the next
 * free ID, and a record built with a known ID moves the counter past it. ToXml writes every field
 * as its own child element and masks secret values.
 */
using System;
using DorsaNia.mServer.Api;
using DorsaNia.mHome.Api;

namespace DorsaNia.mServer.Lib.Db
{
	internal class ConfigItemRecord : IConfigItem
	{
		#region Internal data and methods

        /// <summary>
        /// Next ID handed out to new records; shared by every instance and read or changed only
        /// under _syncLock.
        /// </summary>
        private static int _nextId = 1;
        private int _cfg_id;
        internal int grp_id;
        private int sort_order;
        internal ECfgItemAccess cfg_access;
        internal ECfgItemType cfg_type;
        internal string cfg_title;
        internal string cfg_key;
        internal string cfg_value;
        internal string cfg_description;
        internal string select_list;
		
		private static object _syncLock = new Object();
        /// <summary>
        /// Takes the next ID and uses it as the initial sort order, so new items sort in creation
        /// order.
        /// </summary>
        internal ConfigItemRecord()
        {
            lock (_syncLock)
            {
                this._cfg_id = _nextId++;
                this.sort_order = this._cfg_id;
            }
        }

        /// <summary>
        /// Keeps _nextId above every ID seen so far. Example: loading ID 10 while _nextId is 3 sets
        /// _nextId to 11. Sort order stays at its default here.
        /// </summary>
        public ConfigItemRecord(int cfg_id)
        {
            lock (_syncLock)
            {
                this._cfg_id = cfg_id;
                if (_nextId <= cfg_id)
                    _nextId = cfg_id + 1;
            }
        }

        /// <summary>
        /// Builds the same "group:key" form as FullKey from the enum's integer value, e.g. a group
        /// with value 3 and key "Port" gives "3:Port".
        /// </summary>
        public static string PrepFullKey(ECfgGroup g, string key)
        {
            return ((int)g).ToString() + ":" + key;
        }
		#endregion
	
		#region IConfigItem Members
		public int GroupID { get { return grp_id; } }
		public int Order { get { return sort_order; } set { sort_order = value; } }
		public ECfgItemAccess Access { get { return cfg_access; } }
		public ECfgItemType Type { get { return cfg_type; } }
		public string Name { get { return cfg_title; } }
		public string Key { get { return cfg_key; } }
		public string Value { get { return cfg_value; } set { cfg_value = value; } }
		public string Description { get { return cfg_description; } set { cfg_description = value; } }
		public string SelectList { get { return select_list; } set { select_list = value; } }
		public string FullKey {get {return "" + grp_id + ":" + cfg_key;}}
		#endregion

		#region IBaseRecord Members

		public int ID { get { return _cfg_id; } }

		public string XmlElementName {
			get { return "ConfigItem"; }
		}

		/// <summary>
		/// The pooled buffer is released in finally on both the success and the exception path. If
		/// any step throws, the exception is logged and an empty string is returned.
		/// </summary>
		public virtual String ToXml()
		{
            IPooledBuffer buff = BuffersManager.GetBuffer();
            try
            {
                buff.Append("<" + XmlElementName + ">\n");
                buff.AppendFormat("\t<{0}>{1}</{0}>\n", "id", _cfg_id);
                buff.AppendFormat("\t<{0}>{1}</{0}>\n", "grp-id", grp_id);
                buff.AppendFormat("\t<{0}>{1}</{0}>\n", "order", sort_order);
                // Access and type are cast to char, so each is written as a single character code
                // rather than an enum name.
                buff.AppendFormat("\t<{0}>{1}</{0}>\n", "access", (char)cfg_access);
                buff.AppendFormat("\t<{0}>{1}</{0}>\n", "cfg-type", (char)cfg_type);
                buff.AppendFormat("\t<{0}>{1}</{0}>\n", "name", SrvUtil.GetValidXmlText(cfg_title));
                buff.AppendFormat("\t<{0}>{1}</{0}>\n", "key", SrvUtil.GetValidXmlText(cfg_key));
                // Secret items never expose their stored value; a fixed mask is written instead.
                if (cfg_access == ECfgItemAccess.Secret)
                    buff.AppendFormat("\t<{0}>{1}</{0}>\n", "value", "**********");
                else
                    buff.AppendFormat("\t<{0}>{1}</{0}>\n", "value", SrvUtil.GetValidXmlText(cfg_value));
                buff.AppendFormat("\t<{0}>{1}</{0}>\n", "description", SrvUtil.GetValidXmlText(cfg_description));
                buff.AppendFormat("\t<{0}>{1}</{0}>\n", "select_list", SrvUtil.GetValidXmlText(select_list));
                buff.AppendFormat("</{0}>\n", XmlElementName);
                return buff.ToString();
            }
            catch (Exception ex) { mServerManager.LogEx(ex); }
            finally { BuffersManager.ReleaseBuffer(buff); }
            return string.Empty;
        }
        #endregion
    }
}
