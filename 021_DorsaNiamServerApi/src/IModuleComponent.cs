/*
 * A component as listed by addresses and commands: label, type, value list, default, masking flag
 * and error text.
 */
namespace DorsaNia.mServer.Api {
    using mHome.Api;

    public interface IModuleComponent : IBaseComponent, IToXmlStr {
        string Label { get; }
        EComponentType CompType { get; }
        string CompVals { get; }
        string DefaultVal { get; }

        bool Masked { get; }

        string InvalidValueMsg { get; }
    }
}
