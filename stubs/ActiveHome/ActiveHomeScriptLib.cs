// Plain stand-in for ActiveHome's scripting COM library (ActiveHomeScriptLib), through which the CM15A adapter
// talks to an X10 CM15A USB interface. COM and the USB interface can't be had here. Only the members that
// CM15AManager calls: SendAction accepts every action as an attached interface would (0) and keeps the
// sent actions; RecvAction carries the interface's events to the adapter (Raise stands for the interface).
using System.Collections.Generic;

namespace ActiveHomeScriptLib
{
	public delegate void RecvActionEventHandler(object bszAction, object bszParm1, object bszParm2, object bszParm3,
		object bszParm4, object bszParm5, object bszReserved);

	public class ActiveHomeClass
	{
		/// <summary>
		/// the actions sent, as "action parm1"
		/// </summary>
		public static readonly List<string> SentActions = new List<string>();

		public event RecvActionEventHandler RecvAction;

		public object SendAction(object bszAction, object bstrParam, object vReserved1, object vReserved2)
		{
			lock (SentActions) SentActions.Add(bszAction + " " + bstrParam);
			return 0;
		}

		public void Raise(string action, string parm1, string parm2, string parm3)
		{
			if (RecvAction != null) RecvAction(action, parm1, parm2, parm3, null, null, null);
		}
	}
}
