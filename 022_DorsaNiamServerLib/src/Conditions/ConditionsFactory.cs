/*
 * Builds condition objects from stored text. CreateCondition parses the type name
 * case-insensitively, accepting DEVICE and SWITCH as aliases for DEVICECHANGE. It instantiates the
 * matching concrete class and initializes it with the condition id, trigger id and rule text.
 * AdjustTimeConditions walks the server's condition list and re-runs AdjustTimes on each
 * time-based condition.
 */
using System;
using DorsaNia.mHome.Api;
using DorsaNia.mServer.Api;

namespace DorsaNia.mServer.Lib.Conditions
{
    internal static class ConditionsFactory
    {
        public static ICondition CreateCondition(string condTypeStr, int cid, int trigId, string condition)
        {
            ETrigConditionType condType;
            try
            {
                // With ignoreCase true, "timeofday" parses to TIMEOFDAY. A numeric string also
                // parses, and a value with no case below reaches the default branch.
                condType = (ETrigConditionType)Enum.Parse(typeof(ETrigConditionType), condTypeStr, true);
            }
            catch (ArgumentException)
            {
                if (String.Compare(condTypeStr, "DEVICE", true) == 0 || String.Compare(condTypeStr, "SWITCH", true) == 0)
                {
                    condType = ETrigConditionType.DEVICECHANGE;
                }
                else
                {
                    // A bare throw keeps the original ArgumentException and its stack for names
                    // that are neither enum members nor aliases.
                    throw;
                }
            }

            ConditionRecord cond;
            switch (condType)
            {
                case ETrigConditionType.TIMEOFDAY:
                    cond = new TimeOfDayCondition();
                    break;
                case ETrigConditionType.SUNRISE:
                    cond = new SunRiseCondition();
                    break;
                case ETrigConditionType.SUNSET:
                    cond = new SunSetCondition();
                    break;
                case ETrigConditionType.ONETIMEONLY:
                    cond = new OneTimeCondition();
                    break;
                case ETrigConditionType.TIMERANGE:
                    cond = new TimeRangeCondition();
                    break;
                case ETrigConditionType.RECURRINGTIMER:
                    cond = new RecurringTimerCondition();
                    break;
                case ETrigConditionType.DEVICECHANGE:
                    cond = new DeviceChangeCondition();
                    break;
                case ETrigConditionType.DEVICESTATUS:
                    cond = new DeviceStatusCondition();
                    break;
                case ETrigConditionType.IR:
                    cond = new IrCodeCondition();
                    break;
                case ETrigConditionType.MCE:
                    cond = new MceEventCondition();
                    break;
                case ETrigConditionType.EXTERNAL:
                    cond = new ExternalEventCondition();
                    break;
                default:
                    // A value without a matching class here fails with NOT_SUPPORTED instead of
                    // returning null.
                    throw new AuServerException(AuServerError.NOT_SUPPORTED, condType.ToString() + " condition type not implemented yet.");
            }

            // Initialize can throw. DeviceChangeCondition wraps parse errors in AuServerException,
            // while time-based conditions catch them and disable the trigger instead.
            cond.Initialize(cid, trigId, condition);
            return cond;
        }

        public static void AdjustTimeConditions()
        {
            // The check is on TriggersList, while the loop itself walks ConditionsList.
            if (mServerManager.TriggersList != null)
            {
                foreach (ICondition c in mServerManager.ConditionsList.Values)
                {
                    // Device and external conditions are skipped; only TimeBasedCondition
                    // subclasses have times to adjust.
                    if (c is TimeBasedCondition)
                    {
                        ((TimeBasedCondition)c).AdjustTimes();
                    }
                }
            }
        }
    }
}
