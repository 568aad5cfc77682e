/*
 * Represents one alarm partition, with its 1-based partition number held in Address. The device
 * keeps a readable status string and a snapshot of the partition data it last saw. PrepStatus
 * rebuilds the string from each panel update. When the string changes, it refreshes sibling
 * devices on the same partition and protocol and compares the new data with the snapshot to raise
 * ARMING and ALARM change events. Only the device that receives the update raises events.
 */
using System;
using System.Collections.Generic;
using System.Text;
using DorsaNia.mServer.Api;
using DorsaNia.mHome.Api;

namespace DorsaNia.mServer.Lib.Db
{
	internal class GenericAlarmDevice : AbstractDevice, IAlarmDevice
	{
		public GenericAlarmDevice(AbstractAdapterDriver driver, IKnownModule module)
			: base(driver, module)
		{
			_info = new StringBuilder();
		}

		/// <summary>
		/// The array is allocated on the first call or when the partition count changes, and a full
		/// copy is forced then. It returns true in that case, so PrepStatus has no earlier state to
		/// compare against.
		/// </summary>
		private bool CreateLocalPInfoCopy(SPartitionInfo[] partitions, bool forceCopy)
		{
			bool isFirstTime = false;

			//preserve the partition info
			if (_pInfo == null || _pInfo.Length != partitions.Length)
			{
				_pInfo = new SPartitionInfo[partitions.Length];
				forceCopy = true;
				isFirstTime = true;
			}

			if (forceCopy)
			{
				for (int ii = 0; ii < partitions.Length; ii++)
				{
					_pInfo[ii] = partitions[ii].GetCopyOf();
				}
			}

			return isFirstTime;
		}

		public void PrepStatus(SPartitionInfo[] partitions, SZoneInfo[] zones)
		{
			PrepStatus(partitions, zones, true);
		}

		private void PrepStatus(SPartitionInfo[] partitions, SZoneInfo[] zones, bool forAll)
		{
			lock (_syncLock)
			{
				// Passing false keeps the previous snapshot for the comparison below, unless this
				// is the first call. The snapshot is refreshed only after the comparison.
				bool isFirstTime = CreateLocalPInfoCopy(partitions, false);

				int partID = Convert.ToInt32(Address); //partitionId is 1-based
				SPartitionInfo pInfo = partitions[partID - 1];
				string prevInfo = _info.ToString();
				
				// The previous text was saved above so that it can be compared with the rebuilt
				// text.
				_info.Length = 0;
				try
				{
					_info.AppendFormat("{0},{1}{2}{3}", partID, Convert.ToChar(pInfo.armLogicalStatus), Convert.ToChar(pInfo.armUpState), Convert.ToChar(pInfo.armPhysicalState));
					for (int ii = 0; ii < zones.Length; ii++)
					{
						if (zones[ii].partition == partID && zones[ii].defn != EZoneDefinition.Empty)
						{
							// Zones are listed with 1-based numbers padded to three digits; the
							// zone at index 2 is written as "|003,...". Only non-empty zones in
							// this partition are included.
							_info.AppendFormat("|{0:00#},{1}", ii + 1, zones[ii].ToString());
						}
					}

					string s = _info.ToString();
					if (string.Compare(prevInfo, s) != 0)
					{
						if (forAll)
						{
							System.Collections.Generic.IEnumerator<AbstractDevice> deviter = mServerManager._getDevicesEnumerator();
							while (deviter.MoveNext())
							{
								AbstractDevice dev = deviter.Current;
								// Siblings are rebuilt with forAll false, so they neither announce
								// changes nor recurse. Each takes its own lock while this one is
								// held.
								if (dev is GenericAlarmDevice && !dev.Equals(this) && dev.Address == Address && dev.DProtocol == DProtocol)
								{
									((GenericAlarmDevice)dev).PrepStatus(partitions, zones, false);
								}
							}

							base.Level++;
						}

						if (!isFirstTime)
						{
							// This loop covers only this device's partition, index partID - 1.
							for (int ii = partID - 1; ii < partID; ii++)
							{
								if (_pInfo[ii].armLogicalStatus != partitions[ii].armLogicalStatus)
								{
									if (_pInfo[ii].armLogicalStatus == EArmingStatus.Disarmed && partitions[ii].armLogicalStatus != EArmingStatus.Disarmed)
									{
										string armType = partitions[ii].armLogicalStatus.ToString().ToUpper();
										// The wording is chosen by whether the new status's enum
										// name contains AWAY or STAY.
										if (armType.IndexOf("AWAY") >= 0)
											AnnounceChange("ARMING", "ARMED AWAY", forAll);
										else if (armType.IndexOf("STAY") >= 0)
											AnnounceChange("ARMING", "ARMED STAY", forAll);
										else
											AnnounceChange("ARMING", "ARMED", forAll);
									}
									else if (_pInfo[ii].armLogicalStatus != EArmingStatus.Disarmed && partitions[ii].armLogicalStatus == EArmingStatus.Disarmed)
									{
										AnnounceChange("ARMING", "DISARMED", forAll);
									}
								}

								if (partitions[ii].armPhysicalState != _pInfo[ii].armPhysicalState)
								{
									if (partitions[ii].armPhysicalState == EArmState.No_Alarm_Active)
									{
										AnnounceChange("ALARM", "NONE", forAll);
									}
									else if (partitions[ii].armPhysicalState > EArmState.No_Alarm_Active)
									{
										if ((partitions[ii].armLogicalStatus != EArmingStatus.Disarmed || partitions[ii].armUpState >= EArmUpState.Armed_with_Exit_Timer_working)	&& 
											partitions[ii].armPhysicalState == EArmState.Fire_Alarm)
										{
											AnnounceChange("ALARM", "BURGLAR", forAll);
											continue;
										}

										// Any state from Medical_Alarm upward other than
										// Fire_Alarm is reported as OTHER.
										if (partitions[ii].armPhysicalState >= EArmState.Medical_Alarm && partitions[ii].armPhysicalState != EArmState.Fire_Alarm)
											AnnounceChange("ALARM", "OTHER", forAll);
									}
								}
							}

						}
					}

					//update partition info
					CreateLocalPInfoCopy(partitions, true);
				}
				catch (Exception x)
				{
					// On error the status text is replaced by a message, and the snapshot is not
					// refreshed.
					_info.Length = 0;
					_info.AppendFormat("{0}: error preparing status info. {1}", this.PluginName, x.Message);
				}
			}
		}

		/// <summary>
		/// Only the device that received the update forwards the change as a DeviceChangeEvent;
		/// sibling refreshes stay silent.
		/// </summary>
		private void AnnounceChange(string prop, string val, bool forAll)
		{
			if (forAll)
				base.DeviceCommandReceived(new DeviceChangeEvent(prop, val));
		}

		public override string CurrentStatus
		{
			get { return _info.ToString(); }
		}

		private StringBuilder _info;
		private SPartitionInfo[] _pInfo;
		private object _syncLock = new object();
	}
}
