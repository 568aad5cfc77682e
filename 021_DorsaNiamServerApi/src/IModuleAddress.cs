/*
 * Adds a joiner string, enrol and unenrol timeouts, a component limit and an invalid-address
 * message to the component list.
 */
namespace DorsaNia.mServer.Api {
    public interface IModuleAddress : IModuleAddrOrOpts {
        string AddressJoiner { get; }
        int EnrollTimeout { get; }
        int UnenrollTimeout { get; }

        int MaxComponents { get; }
        string InvalidAddressMsg { get; }
    }
}
