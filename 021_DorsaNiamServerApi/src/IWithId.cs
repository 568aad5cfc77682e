/*
 * Exposes a read-only integer ID for implementing types.
 */
namespace DorsaNia.mServer.Api {

    public interface IWithId {
        int ID { get; }
    }
}
