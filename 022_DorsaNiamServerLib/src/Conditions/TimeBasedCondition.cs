/*
 * Provides shared scheduling for time-driven conditions: a seven-slot weekday mask, the condition
 * time, and the original time it was set from. Subclass Parse methods fill these through
 * SetWeekDays and the ConditionTime setter. Evaluate fires when the current hour, minute and
 * second equal the condition time on an enabled weekday. RandomDelay shifts the time by up to the
 * given minutes either way; once the clock has moved more than that delay from the original time
 * after a firing, a new shift is drawn. AdjustTimes re-runs Parse and, for conditions that do not
 * auto-reset, Evaluate.
 */
using System;
using DorsaNia.mServer.Api;
using System.Globalization;

namespace DorsaNia.mServer.Lib.Conditions
{
    abstract class TimeBasedCondition : ConditionRecord
    {
        protected char EMPTY_DAY = '_';
        /// <summary>
        /// Sunday comes first so that an index equals the DayOfWeek value (Sunday is 0).
        /// </summary>
        protected string DAYS_OF_WEEK = "SMTWTFS";

        char[] _days;
        DateTime _conditionTime;
        DateTime _originalTime;

        public override EConditionBaseClass ConditionBase { get { return EConditionBaseClass.TIME_BASED; } }

        protected char[] Days { get { return this._days; } }

        protected DateTime OriginalTime { get { return this._originalTime; } }

        protected DateTime ConditionTime
        {
            get { return this._conditionTime; }
            // Setting ConditionTime also overwrites OriginalTime and drops any random shift;
            // AddRandomDelay writes _conditionTime directly so that OriginalTime keeps the base
            // time.
            set { this._originalTime = this._conditionTime = value; }
        }

        bool _chgAfterMaxDelay;
        int _randomDelay;
        protected int RandomDelay
        {
            get { return this._randomDelay; }

            set
            {
                this._randomDelay = Math.Abs(value);
                if (this._randomDelay > 0)
                {
                    TimeSpan diff = this.NowToTrigDiff();
                    int minutes = this._randomDelay;
                    // When the gap to the target is shorter than the delay, the spread shrinks to
                    // whole minutes under the gap. Example: a delay of 10 and a gap of 4 min 30 s
                    // give (270000-1000)/60000 = 4. A gap of 60 s or less gives 0, meaning no
                    // shift.
                    if (diff.TotalMilliseconds < (this._randomDelay * 60 * 1000))
                    {
                        minutes = (int)((diff.TotalMilliseconds - 1000) / (60 * 1000));
                    }
                    this.AddRandomDelay(minutes);
                }
            }
        }

        TimeSpan NowToTrigDiff()
        {
            // The round trip through the "T" string keeps only the clock time on today's date. The
            // difference is absolute and does not wrap at midnight: 23:50 against 00:10 gives 23 h
            // 40 min.
            DateTime now = DateTime.Parse(DateTime.Now.ToString("T"));
            DateTime tme = DateTime.Parse(this._originalTime.ToString("T"));
            if (now > tme)
            {
                return (now - tme);
            }
            else
            {
                return (tme - now);
            }
        }

        void AddRandomDelay(int randMin)
        {
            if (randMin > 0)
            {
                Random random = new Random();
                // Next returns 0 to randMin*60-1 seconds, and about half the draws are negated;
                // randMin 5 gives -299 to +299 s.
                int sRand = random.Next(randMin * 60);
                if (random.NextDouble() < 0.5)
                {
                    sRand = -sRand;
                    // For sunrise/sunset condition we save Year in date; it may be zero if we do sync delay (->now)
                    if (this._originalTime.Year < 2000)
                    {
                        // Example: a year of 1 gets 2000 added, landing on 2001.
                        this._originalTime = this._originalTime.AddYears(2001 - this._originalTime.Year);
                    }
                }
                // Each shift starts from _originalTime, so repeated draws never add up.
                this._conditionTime = this._originalTime.Add(TimeSpan.FromSeconds(sRand));
            }
        }

        public override void Evaluate()
        {
            DateTime now = DateTime.Now;
            bool currStatus = now.Hour == this._conditionTime.Hour && now.Minute == this._conditionTime.Minute && now.Second == this._conditionTime.Second && Days[(int)now.DayOfWeek] != EMPTY_DAY;

            // The check runs before this call's firing sets the flag, so a new shift is drawn only
            // on a later call, once the clock is past the delay window.
            if (this._chgAfterMaxDelay)
            {
                if (this.NowToTrigDiff().TotalMilliseconds > (this._randomDelay * 60 * 1000))
                {
                    this._chgAfterMaxDelay = false;
                    this.AddRandomDelay(this._randomDelay);
                }
            }
            if (currStatus)
            {
                this._chgAfterMaxDelay = this._randomDelay > 0;
            }

            this.UpdateStatus(currStatus);
        }

        protected void SetWeekDays(string dys)
        {
            char[] days = DAYS_OF_WEEK.ToCharArray();

            // Run all possible days of days string if they're ones
            for (int i = 0; i < DAYS_OF_WEEK.Length; i++)
            {
                // Example: "0111110" gives "_MTWTF_", weekdays only. Any character other than '0'
                // keeps a day, and a string shorter than 7 disables the days it lacks.
                if (dys.Length <= i || dys[i] == '0')
                {
                    days[i] = EMPTY_DAY;
                }
            }
            this._days = days;
        }

        protected string GetDaysStr()
        {
            char[] days = new char[7];
            // Reorders the mask to start on Monday: "SMTWTFS" becomes "MTWTFSS".
            Array.Copy(this._days, 1, days, 0, 6);
            days[6] = this._days[0];
            return new string(days);
        }

        protected internal static DateTime ParseTimeString(string timeStr)
        {
            IFormatProvider provider = new CultureInfo(CultureInfo.CurrentCulture.Name, false);
            // NoCurrentDateDefault gives a date of 0001-01-01 when the text holds only a time. The
            // culture is built without user overrides.
            return DateTime.Parse(timeStr, provider, DateTimeStyles.NoCurrentDateDefault);
        }

        /// <summary>
        /// when local time changes to/from DST, we should re-evaluate timers again after whole minute is passed.
        /// this function is called at the moment local time is fixed for DST.
        /// </summary>
        internal virtual void AdjustTimes()
        {
            try
            {
                this.Parse();
                // Conditions that do not auto-reset, such as TimeRangeCondition, are evaluated
                // right away so that IsTrueNow reflects the new times.
                if (!this.AutoReset)
                {
                    // this is only for time based triggers
                    this.Evaluate();
                }
            }
            catch
            {
            }
        }
    }
}
