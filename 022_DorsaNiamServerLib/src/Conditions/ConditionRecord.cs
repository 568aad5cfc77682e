/*
 * Provides the shared base for trigger conditions. Initialize stores the id and rule text, links
 * the condition to its trigger through TriggerID, and then calls the subclass Parse to decode the
 * rule. Subclasses report results through UpdateStatus. When the status is true, the server is
 * running and the trigger is enabled, UpdateStatus asks the trigger to check all of its
 * conditions, then clears the flag unless AutoReset is false. Subclasses override one of the two
 * Evaluate overloads; the device overload falls back to the parameterless one. ToXml writes the
 * record as a Condition element.
 */
using System;
using DorsaNia.mHome.Api;
using DorsaNia.mServer.Api;

namespace DorsaNia.mServer.Lib.Conditions
{
    internal abstract class ConditionRecord : ICondition, IWithId, IWithName, IToXmlStr
    {
        private int _id;
        private bool _isTrueNow;
        private string _condition;
        /// <summary>
        /// Linked trigger; null stands for "no trigger", which TriggerID reports as -999999.
        /// </summary>
        protected ITrigger _trigger;

        abstract protected void Parse();

        /// <summary>
        /// TriggerID is set before Parse because the time-based Parse methods disable and name
        /// _trigger when the rule text fails to parse.
        /// </summary>
        internal void Initialize(int id, int trigId, string condition)
        {
            _id = id;
            _isTrueNow = false;
            _condition = condition;
            this.TriggerID = trigId;
            Parse();
        }

        public string XmlElementName { get { return "Condition"; } }
        public virtual string ToXml()
        {
            // The buffer comes from a shared pool and is returned in the finally block on every
            // path, including the exception path.
            IPooledBuffer sb = BuffersManager.GetBuffer();
            try
            {
                sb.AppendFormat("<{0}>\n", this.XmlElementName);
                sb.AppendFormat("\t<{0}>{1}</{0}>\n", "id", this._id);
                // Name, ConditionType and ConditionBase throw in this base class, so a subclass
                // missing an override makes ToXml log the exception and return "".
                sb.AppendFormat("\t<{0}>{1}</{0}>\n", "name", SrvUtil.GetValidXmlText(this.Name));
                sb.AppendFormat("\t<{0}>{1}</{0}>\n", "triggerid", this.TriggerID);
                sb.AppendFormat("\t<{0}>{1}</{0}>\n", "condition-type", this.ConditionType.ToString());
                // The rule text is passed through GetValidXmlText, like the name.
                sb.AppendFormat("\t<{0}>{1}</{0}>\n", "condition", SrvUtil.GetValidXmlText(this._condition));
                sb.AppendFormat("</{0}>\n", this.XmlElementName);

                return sb.ToString();
            }
            catch (Exception ex)
            {
                mServerManager.LogEx(ex);
                // On any exception the error is logged and an empty string is returned, never a
                // partial element.
                return "";
            }
            finally
            {
                BuffersManager.ReleaseBuffer(sb);
            }
        }

        #region IWithID implementation
        public int ID
        {
            get { return _id; }
        }
        #endregion /* IWithID */

        public int TriggerID
        {
            get { return this._trigger == null ? -999999 : this._trigger.ID; }
            set
            {
                // Acting only when no trigger is linked or the id differs keeps a repeated set of
                // the same id from calling AddCondition twice.
                if (this._trigger == null || value != this._trigger.ID)
                {
                    if (value == -999999)
                    {
                        this._trigger = null;
                    }
                    else
                    {
                        // Any id other than -999999 goes straight to the TriggersList indexer, so
                        // it must be an existing key.
                        this._trigger = mServerManager.TriggersList[value];
                        this._trigger.AddCondition(this);
                    }
                }
            }
        }

        public ITrigger Trigger
        {
            get { return this._trigger; }
            set { this._trigger = value; }
        }

        /// <summary>
        /// Setting the text does not re-run Parse; the parsed fields keep their old values until
        /// Parse is called again.
        /// </summary>
        public string Condition { get { return this._condition; } set { this._condition = value; } }

        public virtual string Name
        {
            //abstract
            get { throw new AuServerException(AuServerError.MUST_OVERRIDE, "Get property 'Name' must be overriden in ConditionRecord descendants."); }
        }

        public virtual EConditionBaseClass ConditionBase
        {
            //abstract
            get { throw new AuServerException(AuServerError.MUST_OVERRIDE, "Get property 'ConditionBase' must be overriden in condition descendants."); }
        }

        public virtual ETrigConditionType ConditionType
        {
            //abstract
            get { throw new AuServerException(AuServerError.MUST_OVERRIDE, "Get property 'ConditionType' must be overriden in ConditionRecord descendants."); }
        }

        public bool IsTrueNow { get { return this._isTrueNow; } }

        /// <summary>
        /// True means the condition acts as a one-shot pulse. TimeRangeCondition returns false so
        /// that it stays true for as long as it holds.
        /// </summary>
        public virtual bool AutoReset { get { return true; } }


        protected internal void UpdateStatus(bool status)
        {
            // The assignment happens inside the test, so IsTrueNow is updated even when status is
            // false.
            if ((this._isTrueNow = status))
            {
                bool deviceIsOK = true;
                // A DeviceStatusCondition fires only while the adapter of its device is in the
                // Initialized state.
                if (this is DeviceStatusCondition)
                {
                    AbstractAdapterDriver adapter = mServerManager._getAdapter(((DeviceStatusCondition)this).TrigDevice.Adapter);
                    deviceIsOK = adapter.State == EAdapterState.Initialized;
                }

                if (deviceIsOK && mServerManager._isRunning && this._trigger != null && this._trigger.Enabled)
                {
                    _trigger.CheckAllConditions(this);
                }

                // The reset runs after CheckAllConditions, so during that check IsTrueNow is still
                // true for this condition.
                if (this.AutoReset)
                {
                    this._isTrueNow = false;
                }
            }
        }

        public virtual void Evaluate()
        {
            throw new System.ApplicationException("Must override either of the two ovreloaded Evaluate() methods.");
        }
        public virtual void Evaluate(AbstractDevice devrec, object o)
        {
            // Device-driven subclasses override this overload; the rest override the parameterless
            // one, reached from here.
            Evaluate();
        }

        public virtual void DelayBeforeMacroRun()
        {
            //left empty for overriders to implement
        }
    }
}
