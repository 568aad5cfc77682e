using DorsaNia.mHome.Api;
using DorsaNia.mServer.Api;
using Xunit;

namespace mHome.Tests.Api
{
    public class ApiRulesTests
    {
        [Fact]
        public void ThermostatCommandIsParsedIntoSettings()
        {
            // The fields after SETALL are heat set point, cool set point, HVAC mode and fan mode,
            // split on '|'; lower-case mode words are accepted here.
            IThermostatSettings all = SrvUtil.GetThermostatSettings("SETALL 68|75|heat|auto");
            Assert.Equal(68d, all.HeatSp);
            Assert.Equal(75d, all.CoolSp);
            Assert.Equal(EHvacMode.HEAT, all.HvacMode);
            Assert.Equal(EFanMode.AUTO, all.FanMode);

            // an empty field leaves the value unset
            IThermostatSettings part = SrvUtil.GetThermostatSettings("SETALL |72||");
            // -999 is the unset marker.
            Assert.Equal(-999d, part.HeatSp);
            Assert.Equal(72d, part.CoolSp);

            // SETMODE takes the upper-case modes only
            Assert.Equal(EHvacMode.COOL, SrvUtil.GetThermostatSettings("SETMODE COOL").HvacMode);
            // An unaccepted mode gives null rather than an exception.
            Assert.Null(SrvUtil.GetThermostatSettings("SETMODE cool"));
        }

        [Fact]
        public void EventStringKeepsBarsInsideTheMessage()
        {
            // Only the first two bars split the string; the rest is the message as it stands.
            AuServerEventMsg msg = new AuServerEventMsg("83|2020-01-01T10:00:00|<a>1|2</a>");
            Assert.Equal((AuServerEventReason)83, msg.Reason);
            Assert.Equal("<a>1|2</a>", msg.Message);

            // With fewer than three fields the constructor throws the format error code.
            AuServerException ex = Assert.Throws<AuServerException>(() => new AuServerEventMsg("83"));
            Assert.Equal(AuServerError.AUSERVER_EVENT_FMTERR, ex.ErrorCode);
        }
    }
}
