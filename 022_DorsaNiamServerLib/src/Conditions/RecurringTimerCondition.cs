using System;
using DorsaNia.mHome.Api;

namespace DorsaNia.mServer.Lib.Conditions
{
    /// <summary>
    /// Fires repeatCount times, interval apart, starting at the start time on each enabled weekday.
    /// </summary>
    class RecurringTimerCondition : TimeBasedCondition
    {
        DateTime _lowerT;
        DateTime _upperT;
        TimeSpan _oneInterval;
        int _repeatCount;
        /// <summary>
        /// This is one second short of a day, the longest window allowed.
        /// </summary>
        static readonly TimeSpan max24H = TimeSpan.FromSeconds(86399);

        public override ETrigConditionType ConditionType { get { return ETrigConditionType.RECURRINGTIMER; } }

        /// <summary>
        /// The format is "days|start|interval|count". The interval must be at least 1 s and the
        /// count at least 1.
        /// </summary>
        protected override void Parse()
        {
            try
            {
                string[] cndStrings = Condition.Split(new char[] { '|' }, 4);

                DateTime now;

                SetWeekDays(cndStrings[0]);
                DateTime nominalStart = ParseTimeString(cndStrings[1]);

                if (!TimeSpan.TryParse(cndStrings[2], out _oneInterval) || _oneInterval.TotalSeconds < 1 || !Int32.TryParse(cndStrings[3], out _repeatCount) || _repeatCount < 1)
                {
                    throw new ArgumentException("Wrong argument(s) supplied for period and/or repeat times.");
                }
                DateTime oldCTime = this.ConditionTime;
                now = DateTime.Now;
                // Milliseconds are dropped so the comparisons happen on whole seconds.
                now = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second);
                this._lowerT = new DateTime(now.Year, now.Month, now.Day, nominalStart.Hour, nominalStart.Minute, nominalStart.Second);
                // The extra second lets the last run lie inside the window. Example: 15 min × 3 +
                // 1 s = 45:01 after the start.
                TimeSpan runTime = TimeSpan.FromMilliseconds(this._oneInterval.TotalMilliseconds * (_repeatCount - 1) + 1000);
                if (runTime > max24H)
                {
                    runTime = max24H;
                }
                this._upperT = this._lowerT + runTime;

                if (this._lowerT <= now && now < this._upperT)
                {
                    // we are _in_ the upcoming week day, but is it not out ot request ?
  
                    // Calculate closest time: even within light interval let it skip through 
                    TimeSpan diff = now - this._lowerT;
                    // Takes the next point on the interval grid. Example: 20 min past the start
                    // with a 15-minute step gives trig 5, so the next run is at +30.
                    double trig = diff.TotalMilliseconds % _oneInterval.TotalMilliseconds;
                    this.ConditionTime = now + TimeSpan.FromMilliseconds(_oneInterval.TotalMilliseconds - trig);

                    // if we exceeded Upper time for this day, get it for next(ish) day
                    if (this.ConditionTime >= this._upperT)
                    {
                        this.ScheduleNextDay();
                    }
                }
                else if (now < this._lowerT)
                {
                    // we are behind the week day, run today
                    if ((this._lowerT).DayOfWeek != this._upperT.DayOfWeek)
                    {
                        // if lowerT is to be scheduled next day but upperT isnt, just adjust (also occurs once in a while):
                        this._lowerT = this._lowerT.AddDays(-1);
                        this._upperT = this._upperT.AddDays(-1);
                    }
                    this.ConditionTime = this._lowerT;
                }
                else
                {
                    // we are past the day (or in unwanted one) 
                    this.ScheduleNextDay();
                }

                this.UpdateConditionTime(now, oldCTime);
            }
            catch (Exception ex)
            {
                this._trigger.Enabled = false;
                mServerManager.LogEx(String.Format("Disabled recurring timer condition for [{0}]", this.Condition), ex);
            }
        }

        /// <summary>
        /// Moves the window forward to the next enabled weekday. After a full week it stops even if
        /// no day is enabled.
        /// </summary>
        void ScheduleNextDay()
        {
            DayOfWeek dow = this._lowerT.DayOfWeek;

            do
            {
                this._lowerT = this._lowerT.AddDays(1);
                this._upperT = this._upperT.AddDays(1);
            } while (Days[(int)this._lowerT.DayOfWeek] == EMPTY_DAY && dow != this._lowerT.DayOfWeek);

            this.ConditionTime = this._lowerT;
        }

        /// <summary>
        /// Resets to the window start when the planned time lies before it, or more than one
        /// interval ahead. Then it steps forward until the time is in the future.
        /// </summary>
        void UpdateConditionTime(DateTime now, DateTime oldCTime)
        {
            TimeSpan diff = this.ConditionTime - now;
            if ((now < this._upperT && this.ConditionTime != this._lowerT && diff.TotalSeconds > this._oneInterval.TotalSeconds) || this.ConditionTime < this._lowerT)
            {
                this.ConditionTime = this._lowerT;
            }
            // The loop always ends in the future, so Evaluate never sees a time that is already
            // past.
            while (this.ConditionTime <= now)
            {
                // we're past the initial point, must get next time:
                this.ConditionTime += this._oneInterval;
                if (this.ConditionTime >= this._upperT)
                {
                    // and if exceed upper bound, go to next day
                    this.ScheduleNextDay();
                }
            }

            // Only logs when the schedule actually moved.
            if (oldCTime != this.ConditionTime)
            {
                this.LogSchedule();
            }
        }
        
        void LogSchedule()
        {
            if (mServerManager._debugLevel >= 6)
            {
                mServerManager.LogDbg(String.Format("[{0}] of [{1}] recurring timer set next run on {2:G}", this.Condition, this.Trigger == null ? "???" : this.Trigger.Name, this.ConditionTime));
            }
        }

        public override void Evaluate()
        {
            DateTime now = DateTime.Now;
            now = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second);
            DateTime bar = this.ConditionTime;
            // The condition fires on the scheduled second inside the window, and only on an
            // enabled day.
            UpdateStatus(Days[(int)_lowerT.DayOfWeek] != EMPTY_DAY && this._lowerT <= now && now < this._upperT && now.Hour == bar.Hour && now.Minute == bar.Minute && now.Second == bar.Second);
            this.UpdateConditionTime(now, bar);
        }

        public override string Name
        {
            get
            {
                return String.Format("{0:HH:mm}@{1:mm\\:ss},{2}x", this._lowerT, this._oneInterval, this._repeatCount,this.GetDaysStr());
            }
         }

        /// <summary>
        /// Don't do anything here, as values should be either absolute (and already
        /// counted in Evaluate() where conditiontime is reset) or to be computed 
        /// at Evaluate() respectively.
        /// </summary>
        internal override void AdjustTimes()
        {
        }
    }
}
