using DorsaNia.mHome.Api;
using System.ComponentModel;

namespace DorsaNia.mServer.Api
{
  public struct SPartitionInfo
  {
    [DefaultValue(EArmingStatus.NEVER_ARMED)]
    public EArmingStatus armLogicalStatus;

    [DefaultValue(EArmUpState.ARM_UP_STAY)]
    public EArmUpState armUpState;

    [DefaultValue(EArmState.DISARMED)]
    public EArmState armPhysicalState;

    [DefaultValue("")]
    public string name;

    public SPartitionInfo GetCopyOf()
    {
      // MemberwiseClone copies every field, so the copy shares the name string reference; strings
      // are immutable, so the copy is independent.
      return (SPartitionInfo)this.MemberwiseClone();
    }

  }

}
