using System;
using System.Xml.XPath;
using DorsaNia.mHome.Api;


namespace DorsaNia.mServer.Api {
  /// <summary>
  /// A persisted record (zone, device, macro, trigger, condition, action, command, config); its id
  /// and order are what BaseRecord.GetNextID/GetNextOrder read.
  /// </summary>
  public interface IBaseRecord : IWithId, IWithOrder {
  }

  /// <summary>
  /// macro commands are coming in from the persisted entities
  /// it has a code, name, and order
  /// </summary>
  public interface ICommand : IBaseRecord, IWithId, IWithName, IWithOrder {
    /// <summary>
    /// Code is the only settable member apart from UserObj.
    /// </summary>
    string Code { get; set; }
    ECmdRecType OfType { get; }
    ETrigConditionType ConditionType { get; }
    EMacroActionType ActionType { get; }
    /// <summary>
    /// mserver-only reference to a device object
    /// NOTE: can't make it a bindable property across appdomains, so wrapped it in an object
    /// </summary>
    object UserObj { get; set; }
  }

  /// <summary>
  /// Every member here has only a getter, so changes to a config item go through the implementing
  /// type.
  /// </summary>
  public interface IConfigItem : IBaseRecord, IWithId, IWithName, IWithOrder {
    int GroupID { get; }

    ECfgItemAccess Access { get; }
    ECfgItemType   Type { get; }
    string Key { get; }
    string Value { get; }
    string Description { get; }
    string SelectList { get; }

    string FullKey { get; }
  }
}
