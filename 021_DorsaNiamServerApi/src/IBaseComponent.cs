using DorsaNia.mHome.Api;

namespace DorsaNia.mServer.Api {
  /// <summary>
  /// a component that can be written out as XML and exposes its attribute values by name
  /// </summary>
  public interface IBaseComponent : IToXmlStr {
    /// <summary>
    /// Returns the value of the named attribute as a string.
    /// </summary>
    string GetAtrValue(string name);
  }
}
