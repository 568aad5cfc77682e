/*
 * A named group of condition properties keyed by name, with a list of allowed names and an
 * existence check.
 */
namespace DorsaNia.mServer.Api {
    using System.Collections.Generic;
    using mHome.Api;

    public interface IModuleCondPropGrp : IWithName, IToXmlStr {
        IDictionary<string, IModuleCondProperty> Properties { get; }

        string[] AllowedProps { get; }

        bool PropertyExists(string propName);
    }
}
