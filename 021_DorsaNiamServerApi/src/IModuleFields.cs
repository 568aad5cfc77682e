/*
 * Pairs one module's address description with its options description.
 */
namespace DorsaNia.mServer.Api {
    using mHome.Api;

    public interface IModuleFields : IWithName, IToXmlStr {
        IModuleAddress ModuleAddress { get; }
        IModuleOptions ModuleOptions { get; }
    }
}
