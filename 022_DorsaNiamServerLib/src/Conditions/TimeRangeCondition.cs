/*
 * Acts as a level condition that is true while the current time lies inside a window on an enabled
 * weekday. Parse reads "Days|type|start|length". The start is either a clock time or the next
 * sunrise or sunset plus an offset in minutes. It is placed on today's date as _lowerT, and
 * _upperT is _lowerT plus the length. Because AutoReset is false, UpdateStatus leaves IsTrueNow
 * set while the time is in range.
 */
using System;
using DorsaNia.mServer.Api;
using DorsaNia.mHome.Api;

namespace DorsaNia.mServer.Lib.Conditions
{
    class TimeRangeCondition : TimeBasedCondition
    {
        EConditionTimeRangeType _type;
        DateTime _lowerT;
        DateTime _upperT;

        public override ETrigConditionType ConditionType { get { return ETrigConditionType.TIMERANGE; } }

        public override bool AutoReset { get { return false; } }

        protected override void Parse()
        {
            try
            {
                string[] cndStrings = Condition.Split(new char[] { '|' }, 4);
                DateTime now;

                SetWeekDays(cndStrings[0]);

                try
                {
                    // Sub-type names are matched case-insensitively; an unknown name is reported
                    // through ArgumentException with that name.
                    this._type = (EConditionTimeRangeType)Enum.Parse(typeof(EConditionTimeRangeType), cndStrings[1], true);
                }
                catch
                {
                    throw new ArgumentException(String.Format("[{0}] time range condition sub-type is undefined.", cndStrings[1]));
                }

                switch (this._type)
                {
                    case EConditionTimeRangeType.TIME:
                        this.ConditionTime = ParseTimeString(cndStrings[2]);
                        break;
                    case EConditionTimeRangeType.SUNRISE:
                    case EConditionTimeRangeType.SUNSET:
                        this.ConditionTime = (this._type == EConditionTimeRangeType.SUNRISE) ? SunRiseAndSet.NextSunRiseTime : SunRiseAndSet.NextSunSetTime;
                        int offset = 0;
                        // A non-numeric or zero offset leaves the sun time as it is; "-20" moves
                        // the start 20 minutes earlier.
                        if (Int32.TryParse(cndStrings[2], out offset) && offset != 0)
                        {
                            this.ConditionTime += TimeSpan.FromMinutes(offset);
                        }
                        break;
                }

                now = DateTime.Now;
                // The window is pinned to the date on which Parse runs, and Evaluate never moves
                // it; only another Parse, for example through AdjustTimes, sets a new date.
                this._lowerT = new DateTime(now.Year, now.Month, now.Day, this.ConditionTime.Hour, this.ConditionTime.Minute, this.ConditionTime.Second);
                // The length can cross midnight: a start of 22:00 with "03:00" gives a window up
                // to 01:00 the next day.
                this._upperT = this._lowerT + TimeSpan.Parse(cndStrings[3]);
            }
            catch (Exception ex)
            {
                _trigger.Enabled = false;
                mServerManager.LogEx("Disabled TIMERANGE condition for: " + Condition, ex);
            }
        }

        public override void Evaluate()
        {
            DateTime now = DateTime.Now;
            // The weekday is taken from _lowerT, not from now, so the whole window counts under
            // the day it starts on.
            bool status = Days[(int)this._lowerT.DayOfWeek] != EMPTY_DAY && (this._lowerT <= now && now < this._upperT);
            UpdateStatus(status);
        }

        public override string Name
        {
            get
            {
                // Example: "22:00-01:00 MTWTFSS".
                return String.Format("{0:HH:mm}-{1:HH:mm} {2}", this._lowerT, this._upperT, this.GetDaysStr());
            }
        }
    }
}
