using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using DorsaNia.mServer.Api;

namespace mHome.Tests.Adapters
{
	/// <summary>
	/// Reaches the adapters' private framing and parsing members, as the adapter itself calls them.
	/// </summary>
	static class Priv
	{
		const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

		public static Type Type(Type beside, string name)
		{
			// A nested type is tried first, then a top-level type in the same namespace; true
			// makes a missing type throw.
			return beside.GetNestedType(name, All) ?? beside.Assembly.GetType(beside.Namespace + "." + name, true);
		}

		public static object New(Type t, params object[] args)
		{
			// With NonPublic in the flags, private constructors are reached; the runtime types of
			// args pick the constructor.
			return Activator.CreateInstance(t, All, null, args, null);
		}

		public static object Enum(Type beside, string enumName, string member)
		{
			return System.Enum.Parse(Type(beside, enumName), member);
		}

		public static object Get(object o, string name)
		{
			FieldInfo f = o.GetType().GetField(name, All);
			// A field is tried before a property; a name that is neither ends in a
			// NullReferenceException.
			return f != null ? f.GetValue(o) : o.GetType().GetProperty(name, All).GetValue(o, null);
		}

		public static object Call(object o, string name, params object[] args)
		{
			// A Type argument means a static call: the method is looked up on that type and
			// invoked with no instance.
			Type t = o as Type ?? o.GetType();
			try
			{
				// Overloads are matched on the exact runtime types of args, so a null argument
				// throws here and an int never matches a byte parameter.
				return t.GetMethod(name, All, null, Array.ConvertAll(args, a => a.GetType()), null).Invoke(o is Type ? null : o, args);
			}
			catch (TargetInvocationException ex)
			{
				// Rethrows the called method's own exception instead of the reflection wrapper;
				// its original stack trace is lost.
				throw ex.InnerException;
			}
		}

		/// <summary>
		/// the adapters log through SrvUtil.mServer; outside the server a quiet one with no devices answers
		/// </summary>
		public static void QuietServer()
		{
			// Set once per process; a server already set elsewhere is left in place.
			if (SrvUtil.mServer == null)
				SrvUtil.mServer = (IServer)new QuietServerProxy().GetTransparentProxy();
		}

		class QuietServerProxy : RealProxy
		{
			public QuietServerProxy() : base(typeof(IServer)) { }

			public override IMessage Invoke(IMessage msg)
			{
				IMethodCallMessage call = (IMethodCallMessage)msg;
				Type ret = ((MethodInfo)call.MethodBase).ReturnType;
				object val = null;
				// Device enumerations come back empty, bool calls return true, other value types
				// return their default and reference types return null.
				if (ret == typeof(IEnumerator<AbstractDevice>))
					val = new List<AbstractDevice>().GetEnumerator();
				else if (ret == typeof(bool))
					val = true;
				else if (ret.IsValueType && ret != typeof(void))
					val = Activator.CreateInstance(ret);
				return new ReturnMessage(val, null, 0, call.LogicalCallContext, call);
			}
		}
	}
}
