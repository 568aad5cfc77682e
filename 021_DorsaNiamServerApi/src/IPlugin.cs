/*
 * A plugin identified by its name and, through IWithVersion, by its version.
 */
namespace DorsaNia.mServer.Api {

    public interface IPlugin : IWithVersion {
        string PluginName { get; }
    }
}
