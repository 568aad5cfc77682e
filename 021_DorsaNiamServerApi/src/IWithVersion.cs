/*
 * Exposes a System.Version as PluginVersion for implementing types.
 */
namespace DorsaNia.mServer.Api {
    using System;

    public interface IWithVersion {
        Version PluginVersion { get; }
    }
}
