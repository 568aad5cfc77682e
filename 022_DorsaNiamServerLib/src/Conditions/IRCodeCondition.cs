/*
 * Matches received infrared signals against a stored IR command whose id is the condition text.
 * The command and its decoded CCF form are looked up once and cached. Each evaluation compares the
 * command with what the device last received and reports the result.
 */
using System;
using DorsaNia.mHome.Api;
using DorsaNia.mServer.Api;

namespace DorsaNia.mServer.Lib.Conditions
{
	class IrCodeCondition : HardwareBasedCondition
	{
		public override ETrigConditionType ConditionType
		{
			get { return ETrigConditionType.IR; }
		}
		
		protected override void Parse()
		{
			//make sure is integer...
			try
			{
				// Only checks that the text is an integer, so a bad id fails at load rather than
				// on every evaluation.
				int.Parse(Condition);
			}
			catch (Exception e)
			{
				throw new AuServerException(AuServerError.INVALID_PARAMETER, "Function 'Parse()' in 'IrCodeCondition' has illegal condition.", e);
			}
		}

		public override void Evaluate(AbstractDevice devrec, Object o)
		{
			bool trigStatus = false;
			try
			{
				if (devrec is IIRDevice)
				{
					// The command is looked up once and then cached in _acrec.
					if (_acrec == null)
						_acrec = mServerManager.CommandsList[int.Parse(Condition)];

					if (_acrec != null && _acrec.ActionType == EMacroActionType.IR)
					{
						if (_acrec.UserObj == null)
							_acrec.UserObj = new CcfIrCommand(_acrec.Code);
						trigStatus = ((IIRDevice)devrec).IsCloseToReceived(_acrec.UserObj as CcfIrCommand);
					}
				}
			}
			catch { }

			UpdateStatus(trigStatus);
		}

		public override string Name
		{
			get
			{
				if (_acrec == null)
					_acrec = mServerManager.CommandsList[int.Parse(Condition)];
				return string.Format("IR - {0}", _acrec != null ? _acrec.Name : Condition);
			}
		}

		private ICommand _acrec;


	}
}
