namespace DorsaNia.mServer.Api {

    /// <summary>
    /// A module's option set: the same shape as its address fields.
    /// </summary>
    public interface IModuleOptions : IModuleAddrOrOpts {
    }
}
