/*
 * Exposes a read-only Name string for implementing types.
 */
namespace DorsaNia.mServer.Api {
    public interface IWithName {
        string Name { get; }
    }
}
