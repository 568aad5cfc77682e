/*
 * Serves as the base for sunrise and sunset conditions. Parse starts from the next sunrise or
 * sunset time and reads "Days|offset[|delay]": a weekday mask, an offset in minutes and an
 * optional random delay in minutes. It then shifts the condition time by the offset. Firing uses
 * the TimeBasedCondition Evaluate.
 */
using System;
using DorsaNia.mHome.Api;

namespace DorsaNia.mServer.Lib.Conditions
{
    abstract class SunRelatedCondition : TimeBasedCondition
    {
        protected internal double _timeOffset;

        protected override void Parse()
        {
            //short format: "Days | offset"

            try
            {
                // The starting time is chosen by runtime type; every other subclass gets sunrise.
                if (this is SunSetCondition)
                {
                    this.ConditionTime = SunRiseAndSet.NextSunSetTime;
                }
                else
                {
                    this.ConditionTime = SunRiseAndSet.NextSunRiseTime;
                }

                string[] cndStrings = Condition.Split(new char[] { '|' }, 3);

                SetWeekDays(cndStrings[0]);

                // A negative offset moves earlier: "-15" fires 15 minutes before the sun event.
                this._timeOffset = Convert.ToDouble(cndStrings[1]);

                if (cndStrings.Length > 2)
                {
                    this.RandomDelay = (int)Double.Parse(cndStrings[2]);
                }
                // The random shift is already in place when the offset is added, and the setter
                // stores the sum as OriginalTime as well. Example: 18:00 shifted by -120 s and
                // then by +10 minutes gives 18:08 for both.
                this.ConditionTime += TimeSpan.FromMinutes(this._timeOffset);
            }
            catch (Exception ex)
            {
                _trigger.Enabled = false;
                mServerManager.LogEx("Disabled sunrise/sunset condition for " + _trigger.Name, ex);
            }
        }

        public override string Name
        {
            get
            {
                // Example: "SUNSET - MTWTFSS" when every day is enabled.
                return String.Format("{0} - {1}", this.ConditionType.ToString(), this.GetDaysStr());
            }
        }
    }
}
