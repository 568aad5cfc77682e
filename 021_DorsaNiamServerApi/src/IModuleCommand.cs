/*
 * One module command with its description, UI class, page and list of input components,
 * serialisable to XML.
 */
namespace DorsaNia.mServer.Api {
    using System.Collections.Generic;
    using mHome.Api;

    public interface IModuleCommand : IToXmlStr {
        string Command { get; }
        string Description { get; }
        string UiClass { get; }
        string UrlPage { get; }

        IList<IModuleComponent> Components { get; }
    }
}
