/*
 * Matches media-center events against a condition of the form "mediaType|action" or
 * "mediaType|action|machine". Parse stores the parts, and Evaluate splits each incoming event
 * string the same way before comparing field by field, ignoring case.
 */
using System;
using DorsaNia.mHome.Api;
using DorsaNia.mServer.Api;

namespace DorsaNia.mServer.Lib.Conditions
{
	class MceEventCondition : ExternalBasedCondition
	{
		public override ETrigConditionType ConditionType
		{
			get { return ETrigConditionType.MCE; }
		}
		
		protected override void Parse()
		{
			try
			{
				// With at most three parts, a third field may itself contain '|'. Fewer than two
				// parts throws at sp[1], and the error is wrapped.
				string[] sp = Condition.Split(new char[] { '|' }, 3);
				_trigMediaType = sp[0];
				_trigAction = sp[1];
				if(sp.Length > 2)
					_trigMachine = sp[2];
			}
			catch (Exception e)
			{
				throw new AuServerException(AuServerError.INVALID_PARAMETER, "Function 'Parse()' in 'MceEventCondition' has illegal condition.", e);
			}
		}
		
		public override void Evaluate(AbstractDevice devrec, Object objData)
		{
			try
			{
				string[] sp = ((string)objData).Split(new char[] { '|' });
				// The media type "AnyMedia" matches any media, and an empty machine matches any
				// machine. For example, the condition "Music|Play" matches the event
				// "music|PLAY|Den". An event with too few fields throws and is ignored by the
				// catch.
				UpdateStatus(
					( (string.Compare("AnyMedia", _trigMediaType, true) == 0) || (string.Compare(_trigMediaType, sp[0], true) == 0) ) &&
					(string.Compare(_trigAction, sp[1], true) == 0) &&
					( (_trigMachine.Length > 0)?(string.Compare(_trigMachine, sp[2], true) == 0):true )
				);
			}
			catch
			{
			}

			UpdateStatus(false);
		}

		public override string Name
		{
			get
			{
				if(_trigMachine.Length == 0) return string.Format("{0} {1}", _trigMediaType, _trigAction);
				return string.Format("{0} {1} ({2})", _trigMediaType, _trigAction, _trigMachine);
			}
		}
		
		private string _trigMediaType;
		private string _trigAction;
		/// <summary>
		/// Initialized to empty so that Name and Evaluate can test its Length when no machine was
		/// given.
		/// </summary>
		private string _trigMachine=string.Empty;
	}
}
