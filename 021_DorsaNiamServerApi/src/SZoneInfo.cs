/*
 * Snapshot of one zone's status, definition, partition number and name, with default values
 * declared for each field.
 */
using DorsaNia.mHome.Api;
using System;
using System.ComponentModel;

namespace DorsaNia.mServer.Api
{
  public struct SZoneInfo
  {
    [DefaultValue(EZoneStatus.Normal)]
    public EZoneStatus status;

    [DefaultValue(EZoneDefinition.Empty)]
    public EZoneDefinition defn;

    [DefaultValue(0)]
    public byte partition;

    [DefaultValue("")]
    public string name;

    public SZoneInfo GetCopyOf()
    {
      return (SZoneInfo)this.MemberwiseClone();
    }

    /// <summary>
    /// Produces a two-character code from the underlying values of the definition and the status,
    /// in that order.
    /// </summary>
    public override string ToString()
    {
      return string.Format("{0}{1}", Convert.ToChar(defn), Convert.ToChar(status));
    }

  }
}
