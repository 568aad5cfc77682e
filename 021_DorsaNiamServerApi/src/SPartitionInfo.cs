/*
 * Snapshot of one partition's logical arming status, arm-up state, physical alarm state and name,
 * with default values declared for each field.
 */
using DorsaNia.mHome.Api;
using System.ComponentModel;

namespace DorsaNia.mServer.Api
{
  public struct SPartitionInfo
  {
    [DefaultValue(EArmingStatus.Disarmed)]
    public EArmingStatus armLogicalStatus;

    [DefaultValue(EArmUpState.Empty)]
    public EArmUpState armUpState;

    [DefaultValue(EArmState.No_Alarm_Active)]
    public EArmState armPhysicalState;

    [DefaultValue("")]
    public string name;

    /// <summary>
    /// Returns a member-by-member copy, and the copy shares the same name string reference.
    /// </summary>
    public SPartitionInfo GetCopyOf()
    {
      return (SPartitionInfo)this.MemberwiseClone();
    }

  }

}
