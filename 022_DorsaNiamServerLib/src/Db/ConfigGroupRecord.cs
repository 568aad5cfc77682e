/*
 * Holds one configuration group, with its id, sort order, visibility, title and description, and
 * writes it as a ConfigGroup XML element. A static counter, guarded by a shared lock, hands out
 * ids to new groups. Groups loaded with explicit ids push that counter past their id.
 */
using System;
using DorsaNia.mServer.Api;
using DorsaNia.mHome.Api;

namespace DorsaNia.mServer.Lib.Db
{
	internal class ConfigGroupRecord : IBaseRecord
	{
		internal ConfigGroupRecord(bool visible, string title, string description)
		{
			// A new group gets the next id, and that id also becomes its sort order.
			lock (_syncLock) { this._grp_id = this.sort_order = _nextId++; }
			this._isVisible = visible;
			this.grp_title = title;
			this.grp_description = description;
		}

		internal ConfigGroupRecord(int grp_id, int order, bool visible, string title, string description)
		{
			lock (_syncLock)
			{
				this._grp_id = grp_id;
				// This keeps later generated ids above any loaded one: loading ids 3 and 7 leaves
				// _nextId at 8.
				if(_nextId <= grp_id) _nextId = grp_id + 1;
			}
			this.sort_order = order;
			this._isVisible = visible;
			this.grp_title = title;
			this.grp_description = description;
		}

		#region IWithId Members

		public int ID
		{
			get { return _grp_id; }
		}

		#endregion

		#region IWithName Members

		public string Name
		{
			get { return grp_title; }
			set { grp_title = value; }
		}

		#endregion

		public string Description
		{
			get { return grp_description; }
			set { grp_description = value; }
		}

		public bool IsVisible
		{
			get { return _isVisible; }
		}

		#region IWithOrder Members

		public int Order
		{
			get { return sort_order; }
			set { sort_order = value; }
		}

		#endregion

		#region IToXmlStr Members

		public string XmlElementName
		{
			get { return "ConfigGroup"; }
		}

		public virtual string ToXml()
		{
			IPooledBuffer pBuffer = BuffersManager.GetBuffer();
			pBuffer.Append("<" + XmlElementName + ">\n");

			try
			{
				// If a field fails to format, the error is logged and the fields written so far
				// are kept.
				pBuffer.AppendFormat("\t<{0}>{1}</{0}>\n", "id", this._grp_id);
				pBuffer.AppendFormat("\t<{0}>{1}</{0}>\n", "order", this.sort_order);
				pBuffer.AppendFormat("\t<{0}>{1}</{0}>\n", "visible", _isVisible);
				pBuffer.AppendFormat("\t<{0}>{1}</{0}>\n", "name", SrvUtil.GetValidXmlText(this.grp_title));
				pBuffer.AppendFormat("\t<{0}>{1}</{0}>\n", "description", SrvUtil.GetValidXmlText(this.grp_description));
			}
			catch (Exception x)
			{
				mServerManager.LogEx(x);
			}
			finally
			{
				// The closing tag is written in finally, so the element is closed even after a
				// logged error.
				pBuffer.AppendFormat("</{0}>\n", XmlElementName);
			}

			// The text is copied out before the pooled buffer goes back to the pool.
			string s = pBuffer.ToString();
			BuffersManager.ReleaseBuffer(pBuffer);
			return s;
		}

		#endregion

		#region Data Members

		/// <summary>
		/// generally unique
		/// </summary>
		private int _grp_id;
		private int sort_order;

		static private int _nextId = 1;

		private bool _isVisible;
		private string grp_title;
		private string grp_description;

		static private object _syncLock = new object();


		#endregion
	}
}
