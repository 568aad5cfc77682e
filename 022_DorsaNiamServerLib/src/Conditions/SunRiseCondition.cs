/*
 * Sunrise variant of the sun-related condition, reporting SUNRISE as its type.
 */
using DorsaNia.mHome.Api;

namespace DorsaNia.mServer.Lib.Conditions
{
    class SunRiseCondition : SunRelatedCondition
    {
        public override ETrigConditionType ConditionType { get { return ETrigConditionType.SUNRISE; } }
    }
}
