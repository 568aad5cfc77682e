/*
 * Event data for one device property change. Both the property and the value are trimmed and
 * upper-cased, so " power" and "on" give PropValStr "POWER=ON".
 */
using System;

namespace DorsaNia.mServer.Api
{
  public class DeviceChangeEvent : EventArgs
  {
    public const char JOIN_CHAR = '|';

    private string _property;
    private string _value;

    public DeviceChangeEvent(string prop, string val)
    {
      _property = prop.Trim().ToUpper();
      _value = val.Trim().ToUpper();
    }

    public string Property { get { return _property; } }
    public string Value { get { return _value; } }

    public string PropValStr { get { return Property + "=" + Value; } }

  }
}
