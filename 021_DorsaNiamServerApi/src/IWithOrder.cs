/*
 * Exposes an integer Order that callers can both read and set.
 */
namespace DorsaNia.mServer.Api {

    public interface IWithOrder {
        int Order { get; set; }
    }
}
