/*
 * Groups device-driven conditions; each reports DEVICE_BASED as its base class.
 */
using DorsaNia.mServer.Api;

namespace DorsaNia.mServer.Lib.Conditions
{
    internal abstract class HardwareBasedCondition : ConditionRecord
    {
        public override EConditionBaseClass ConditionBase { get { return EConditionBaseClass.DEVICE_BASED; } }
    }
}
