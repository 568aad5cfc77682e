/*
 * Fires once at a fixed moment. Parse reads the whole rule as one date and time; on failure it
 * disables the trigger and logs the error. Evaluate is true only during the second whose date and
 * clock fields all match.
 */
using System;
using DorsaNia.mServer.Api;
using DorsaNia.mHome.Api;

namespace DorsaNia.mServer.Lib.Conditions
{
    class OneTimeCondition : TimeBasedCondition
    {
        public override ETrigConditionType ConditionType { get { return ETrigConditionType.ONETIMEONLY; } }

        protected override void Parse()
        {
            try
            {
                this.ConditionTime = DateTime.Parse(Condition);
            }
            catch (Exception ex)
            {
                _trigger.Enabled = false;
                mServerManager.LogEx("Disabled time condition for " + _trigger.Name, ex);
            }
        }

        public override void Evaluate()
        {
            DateTime now = DateTime.Now;
            DateTime bar = this.ConditionTime;
            // Fields are compared down to the second and milliseconds are ignored, so if Evaluate
            // does not run within that exact second the condition never becomes true.
            UpdateStatus(now.Year == bar.Year && now.Month == bar.Month && now.Day == bar.Day && now.Hour == bar.Hour && now.Minute == bar.Minute && now.Second == bar.Second);
        }

        public override string Name
        {
            get
            {
                // Twelve-hour format, for example "07:30 PM 05-Mar-2024".
                return String.Format("{0:hh:mm tt dd-MMM-yyyy}",this.ConditionTime);
            }
        }
    }
}
