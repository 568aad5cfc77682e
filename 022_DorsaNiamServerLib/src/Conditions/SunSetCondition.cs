/*
 * Sunset variant of the sun-related condition, reporting SUNSET as its type.
 */
using DorsaNia.mHome.Api;

namespace DorsaNia.mServer.Lib.Conditions
{
    class SunSetCondition : SunRelatedCondition
    {
        public override ETrigConditionType ConditionType { get { return ETrigConditionType.SUNSET; } }

    }
}
