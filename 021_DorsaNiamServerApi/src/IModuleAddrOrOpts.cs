/*
 * A named list of module components, serialisable to XML, which IModuleAddress builds on.
 */
namespace DorsaNia.mServer.Api {
    using System.Collections.Generic;
    using mHome.Api;

    public interface IModuleAddrOrOpts : IWithName, IToXmlStr {
        IList<IModuleComponent> Components { get; }

        void AddComponent(IModuleComponent component);
    }
}
