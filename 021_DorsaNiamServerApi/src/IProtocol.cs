/*
 * Named protocol settings, serialisable to XML: level saving, enrolment support, forced address
 * list and command delay.
 */
namespace DorsaNia.mServer.Api {
    using mHome.Api;

    public interface IProtocol : IWithName, IToXmlStr {
        bool SaveLevel { get; }
        bool CanEnroll { get; }
        bool ForcedAddressList { get; }
        int AutomationCmdsDelay { get; }
    }
}
