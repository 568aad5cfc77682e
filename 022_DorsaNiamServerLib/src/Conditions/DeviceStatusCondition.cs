/*
 * Decides whether a device's status change satisfies a stored condition of the form
 * "deviceId|property|operation|value". Parse splits and checks that text once and looks up whether
 * the module declares the property numeric. Evaluate then compares each change event for the
 * matching device and property against the stored value and passes the result to UpdateStatus.
 * Ordering operations are only allowed on properties known to be numeric.
 */
using System;
using System.Globalization;
using DorsaNia.mHome.Api;
using DorsaNia.mServer.Api;

namespace DorsaNia.mServer.Lib.Conditions
{
	class DeviceStatusCondition : DeviceChangeCondition
	{
		public override ETrigConditionType ConditionType
		{
			get { return ETrigConditionType.DEVICESTATUS; }
		}
		public override bool AutoReset
		{
			get { return false; }
		}
		
		protected override void Parse()
		{
			try
			{
				// The split is limited to four parts, so "12|LEVEL|GE|50" gives device 12,
				// property LEVEL, operation GE and value "50", and any further '|' stays inside
				// the value. Fewer than four parts throws, and the outer catch wraps that error.
				string[] sp = Condition.Split(new char[] { '|' }, 4);

				DeviceID = int.Parse(sp[0]);
				CheckDeviceNotNull();

				// Both property and value are upper-cased here, so an event value matches EQ or NE
				// only if it is upper-case too.
				TrigProp = sp[1].ToUpper();
				TrigCmd = sp[3].ToUpper();

				try
				{
					_op = (EComparisonOp)Enum.Parse(typeof(EComparisonOp), sp[2], true);
				}
				catch
				{
					throw new ArgumentException(string.Format("Device status condition operation [{0}] is undefined.", sp[2]));
				}

				// An unknown property or a missing group is only logged and does not fail parsing.
				// In that case _isNumericProp stays false and only the EQ and NE branches of
				// Evaluate apply.
				if (_cprop == null && TrigDevice.DeviceModule.HasConditionParams)
				{
					IModuleCondPropGrp dmcpg = mServerManager.ConditionGroups[TrigDevice.DeviceModule.CondPropsGrpName];
					if (dmcpg != null)
					{
						if (dmcpg.PropertyExists(TrigProp))
						{
							_cprop = dmcpg.Properties[TrigProp];
							_isNumericProp = _cprop.IsNumeric;
							// GT, GE, LT and LE are rejected for a non-numeric property; EQ and NE
							// fall through the switch.
							if (!_cprop.IsNumeric)
							{
								switch (_op)
								{
									case EComparisonOp.GT:
									case EComparisonOp.GE:
									case EComparisonOp.LT:
									case EComparisonOp.LE:
										throw new ArgumentException("Can't have this operation with non-numeric property value.");
								}
							}
						}
						else
							mServerManager.LogErr(string.Format("[{0}] property is undefined for module [{1}] of condition [{2}].", TrigProp, TrigDevice.Module, Condition));
					}
					else
						mServerManager.LogErr(string.Format("A condition [{0}] exists for a device that can't have conditions.", Condition));
				}
			}
			catch (Exception e)
			{
				throw new AuServerException(AuServerError.INVALID_PARAMETER,"Function 'Parse()' in 'DeviceChangeCondition' has illegal condition.",e);
			}
		}

		/// <summary>A numeric property value, written with a "." decimal point whatever the culture.</summary>
		private static double Number(string value)
		{
			return double.Parse(value, CultureInfo.InvariantCulture);
		}

		public override void Evaluate(AbstractDevice devrec, Object o)
		{
			// Events from any other device return here without touching the status.
			if (devrec != TrigDevice)
				return;

			DeviceChangeEvent de = o as DeviceChangeEvent;
			bool trigStatus = (TrigDevice != null && TrigDevice.Address == devrec.Address && de.Property == TrigProp);
			if (trigStatus)
			{
				try
				{
					// Numeric properties are ordered by value: the event value is the left operand,
					// so LessThan holds when it is below the stored value.
					if (_isNumericProp)
					{
						switch (_op)
						{
							case EComparisonOp.EQ:
								trigStatus = (TrigCmd.Equals(de.Value));
								break;
							case EComparisonOp.NE:
								trigStatus = (!TrigCmd.Equals(de.Value));
								break;
							case EComparisonOp.LT:
								// For example, an event value of "30" against a stored "50" makes
								// LT true and GE false. A value that isn't a number throws into
								// the catch below.
								trigStatus = (Number(de.Value) < Number(TrigCmd));
								break;
							case EComparisonOp.LE:
								trigStatus = (Number(de.Value) <= Number(TrigCmd));
								break;
							case EComparisonOp.GT:
								trigStatus = (Number(de.Value) > Number(TrigCmd));
								break;
							case EComparisonOp.GE:
								trigStatus = (Number(de.Value) >= Number(TrigCmd));
								break;
						}
					}
					else
					{
						switch (_op)
						{
							case EComparisonOp.EQ:
								trigStatus = (TrigCmd.Equals(de.Value));
								break;
							case EComparisonOp.NE:
								trigStatus = (!TrigCmd.Equals(de.Value));
								break;
						}
					}
				}
				catch
				{
					// After a failed comparison the status is false and DeviceID is overwritten,
					// and the log entry reports the condition as disabled.
					trigStatus = false;
					DeviceID = -999999;
					mServerManager.LogErr(string.Format("Disabled condition [{0}] due to error in evaluation of [{1}]", this.Name, de.PropValStr));
				}
			}

			UpdateStatus(trigStatus);
		}
		
		public override string Name
		{
			get
			{
				string deviceName = TrigDevice != null ? TrigDevice.Name : "???";
				// The property, the operation's description and the value are joined with no
				// spaces between them; "???" stands in when no device is resolved.
				return string.Format("{0} {1}{2}{3}", deviceName, TrigProp, EnumDescriptionAttribute.GetEnumDescription(this._op), TrigCmd);
			}
		}

		public override void DelayBeforeMacroRun()
		{
		}

		/// <summary>
		/// Set by Parse from the third field, matched case-insensitively against the enum names.
		/// </summary>
		private EComparisonOp _op;
		private bool _isNumericProp;
		private IModuleCondProperty _cprop;
	}
}
