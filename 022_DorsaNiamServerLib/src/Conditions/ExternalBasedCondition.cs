/*
 * Groups conditions driven by outside events; each reports EXTERNAL_BASED as its base class.
 */
using DorsaNia.mServer.Api;

namespace DorsaNia.mServer.Lib.Conditions
{
    internal abstract class ExternalBasedCondition : ConditionRecord
    {
        public override EConditionBaseClass ConditionBase { get { return EConditionBaseClass.EXTERNAL_BASED; } }
    }
}
