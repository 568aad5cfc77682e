/*
 * Fires daily at a clock time on the selected weekdays. Parse reads "Days|time[|random minutes]"
 * and sets the mask, the time and any random delay; parse failures disable the trigger and log the
 * error. Evaluation comes from TimeBasedCondition.
 */
using System;
using DorsaNia.mHome.Api;
using DorsaNia.mServer.Api;

namespace DorsaNia.mServer.Lib.Conditions
{
    class TimeOfDayCondition : TimeBasedCondition
    {
        public override ETrigConditionType ConditionType { get { return ETrigConditionType.TIMEOFDAY; } }

        protected override void Parse()
        {
            try
            {
                string[] cndStrings = Condition.Split(new char[] { '|' }, 3);

                SetWeekDays(cndStrings[0]);
                // ConditionTime must be set before RandomDelay, because the delay setter measures
                // the gap from OriginalTime.
                this.ConditionTime = ParseTimeString(cndStrings[1]);
                if (cndStrings.Length > 2)
                {
                    // The fraction is cut off: "7.9" gives 7.
                    this.RandomDelay = (int)Double.Parse(cndStrings[2]);
                }
            }
            catch (Exception ex)
            {
                _trigger.Enabled = false;
                mServerManager.LogEx("Disabled time condition for " + _trigger.Name, ex);
            }
        }

        public override string Name
        {
            get
            {
                // Shows the unshifted time, for example "07:30 AM (±5) MTWTF__".
                return String.Format("{0:hh:mm tt} (±{1}) {2}", this.OriginalTime, this.RandomDelay, this.GetDaysStr());
            }
        }
    }
}
