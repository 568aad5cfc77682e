using System;
using System.Threading.Tasks;

namespace DorsaNia.mServer.CommLib
{
	/// <summary>
	/// Runs the handlers of a device's received messages off the receiving thread, one at a time
	/// and in the order they were received. A handler's exception is swallowed, so it stops neither
	/// the receiving thread nor the handlers after it.
	/// </summary>
	public class InOrderDispatcher
	{
		private readonly object _lock = new object();
		private Task _tail = Task.FromResult(0);

		public void Post(Action handler)
		{
			lock (_lock)
			{
				_tail = _tail.ContinueWith(t =>
				{
					try { handler(); }
					catch { }
				}, TaskScheduler.Default);
			}
		}
	}
}
