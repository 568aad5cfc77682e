using System;
using System.Collections.Generic;
using System.Threading;

using DorsaNia.mHome.Api;
using DorsaNia.mServer.Api;
using DorsaNia.mServer.Lib.Conditions;

namespace DorsaNia.mServer.Lib
{
	/// <summary>
	/// What runs the automations: the time conditions every second, the sun times daily, the
	/// adapters' midnight and hourly events, and the device events that feed the device
	/// conditions and the clients.
	/// </summary>
	internal sealed partial class ServiceManager
	{
		/// <summary>
		/// Ticks several times a second, so that no second goes by without an evaluation.
		/// </summary>
		private const int TICK_MS = 200;

		private Timer _automationTimer;
		private DateTime _lastSecond;
		private TimeSpan _lastUtcOffset;
		private int _inTick;

		partial void StartAutomation()
		{
			SunRiseAndSet.SetSunRiseSetTimes();
			AbstractDevice.OnTriggerEvent += DeviceTriggerEvent;
			AbstractDevice.OnUpdateEvent += DeviceUpdateEvent;
			_lastSecond = TruncateToSecond(DateTime.Now);
			_lastUtcOffset = TimeZone.CurrentTimeZone.GetUtcOffset(_lastSecond);
			_automationTimer = new Timer(AutomationTick, null, TICK_MS, TICK_MS);
		}

		partial void StopAutomation()
		{
			if (_automationTimer != null)
			{
				_automationTimer.Dispose();
				_automationTimer = null;
			}
			AbstractDevice.OnTriggerEvent -= DeviceTriggerEvent;
			AbstractDevice.OnUpdateEvent -= DeviceUpdateEvent;
			if (_dbManager != null)
				foreach (MacroRecord macro in new List<MacroRecord>(_dbManager.MacrosList.Values))
					macro.Dispose();
		}

		private static DateTime TruncateToSecond(DateTime t)
		{
			return new DateTime(t.Year, t.Month, t.Day, t.Hour, t.Minute, t.Second);
		}

		private static List<ICondition> ConditionsOf<T>()
		{
			List<ICondition> res = new List<ICondition>();
			lock (mServerManager.ConditionsList)
				foreach (ICondition c in mServerManager.ConditionsList.Values)
					if (c is T)
						res.Add(c);
			return res;
		}

		private void AutomationTick(object state)
		{
			// A tick that runs long (a condition starting a macro) is not entered twice.
			if (Interlocked.Exchange(ref _inTick, 1) != 0)
				return;
			try
			{
				DateTime now = TruncateToSecond(DateTime.Now);
				if (now == _lastSecond || !mServerManager._isRunning)
					return;
				DateTime last = _lastSecond;
				_lastSecond = now;

				TimeSpan offset = TimeZone.CurrentTimeZone.GetUtcOffset(now);
				if (now.Date != last.Date || offset != _lastUtcOffset)
				{
					_lastUtcOffset = offset;
					SunRiseAndSet.SetSunRiseSetTimes();
				}
				if (now.Date != last.Date)
					ForEachAdapter(delegate(AbstractAdapterDriver a) { a.MidnightEvent(); });
				if (now.Hour != last.Hour || now.Date != last.Date)
					ForEachAdapter(delegate(AbstractAdapterDriver a) { a.HourlyEvent(); });

				foreach (ICondition c in ConditionsOf<TimeBasedCondition>())
					try
					{
						c.Evaluate();
					}
					catch (Exception ex)
					{
						mServerManager.LogEx("Error evaluating condition " + c.ID, ex);
					}
			}
			catch (Exception ex)
			{
				mServerManager.LogEx(ex);
			}
			finally
			{
				// delayed log writes are queued; they reach the file here
				mServerManager.FlushLog();
				Interlocked.Exchange(ref _inTick, 0);
			}
		}

		private void ForEachAdapter(Action<AbstractAdapterDriver> call)
		{
			foreach (AbstractAdapterDriver a in new List<AbstractAdapterDriver>(_adapters.Values))
				try
				{
					call(a);
				}
				catch (Exception ex)
				{
					mServerManager.LogEx("Error in adapter " + a.BaseName, ex);
				}
		}

		/// <summary>
		/// A device reported a property change: the device conditions decide whether their
		/// triggers fire.
		/// </summary>
		private void DeviceTriggerEvent(AbstractDevice devrec, DeviceChangeEvent devEvent)
		{
			if (!mServerManager._isRunning)
				return;
			foreach (ICondition c in ConditionsOf<HardwareBasedCondition>())
				try
				{
					c.Evaluate(devrec, devEvent);
				}
				catch (Exception ex)
				{
					mServerManager.LogEx("Error evaluating condition " + c.ID, ex);
				}
		}

		/// <summary>
		/// A device's status changed: the clients get its new status.
		/// </summary>
		private void DeviceUpdateEvent(AbstractDevice devrec)
		{
			NotifyClients(AuServerEventReason.DEVICE_CHANGE_STATUS, devrec.StatusChangeXml());
		}
	}
}
