/*
 * A named group of module commands that can be serialised to XML.
 */
namespace DorsaNia.mServer.Api {
    using System.Collections.Generic;
    using mHome.Api;

    public interface IModuleCmdsGrp : IWithName, IToXmlStr {
        IList<IModuleCommand> Commands { get; }
    }

}
