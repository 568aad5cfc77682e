/*
 * Links a macro to a set of conditions, runs that macro when every condition tied to this trigger
 * is true, and writes the trigger out as a Trigger XML element. Conditions hold a back-reference
 * to the trigger, which AddCondition sets and RemoveCondition clears. CheckAllConditions is called
 * with the condition that changed. The macro is looked up by id in mServerManager.MacrosList
 * through the MacroID setter, which the constructor also uses, so that list must already hold the
 * id when a trigger is built.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using DorsaNia.mHome.Api;
using DorsaNia.mServer.Api;
using DorsaNia.mServer.Lib.Conditions;

namespace DorsaNia.mServer.Lib.Db
{
    /// <summary>
    /// This record represents information for an Trigger.
    /// </summary>
    class TriggerRecord : BaseRecord, ITrigger
    {
        private bool _enabled = false;
        private MacroRecord _macro = null;
        /// <summary>
        /// Capacity starts at two, and the list is handed out as is through Conditions.
        /// </summary>
        private List<ICondition> _myConditions;

        public TriggerRecord(int id, string name, int macId, int order, bool enab)
            : base(id, name, order)
        {
            _enabled = enab;
            // Uses the MacroID setter, so the macro id must already exist in
            // mServerManager.MacrosList unless it is -999999.
            MacroID = macId;
            _myConditions = new List<ICondition>(2);
        }

        #region IToXmlStr Members

        public string XmlElementName
        {
            get { return "Trigger"; }
        }

        public virtual string ToXml()
        {
            IPooledBuffer buf = BuffersManager.GetBuffer("<" + XmlElementName + ">\n");
            try
            {
                buf.AppendFormat("\t<{0}>{1}</{0}>\n", "id", this.ID);
                buf.AppendFormat("\t<{0}>{1}</{0}>\n", "name", SrvUtil.GetValidXmlText(this.Name));
                buf.AppendFormat("\t<{0}>{1}</{0}>\n", "macroid", this.MacroID);
                buf.AppendFormat("\t<{0}>{1}</{0}>\n", "order", this.Order);
                buf.AppendFormat("\t<{0}>{1}</{0}>\n", "enabled", ApiUtil.BoolToStr(this._enabled));
            }
            catch (Exception ex)
            {
                mServerManager.LogEx(ex);
            }
            finally
            {
                buf.AppendFormat("</{0}>\n", XmlElementName);
            }

            string strRet = buf.ToString();
            BuffersManager.ReleaseBuffer(buf);
            return strRet;
        }

        #endregion

        public void AddCondition(DorsaNia.mServer.Lib.Conditions.ICondition condition)
        {
            // The back-reference is set first; CheckAllConditions skips any condition whose
            // Trigger is not this record.
            condition.Trigger = this;
            _myConditions.Add(condition);
        }

        public void RemoveCondition(DorsaNia.mServer.Lib.Conditions.ICondition condition)
        {
            _myConditions.Remove(condition);
            // -999999 is the same value MacroID returns when no macro is set.
            condition.TriggerID = -999999;
            condition.Trigger = null;
        }

        public int RemoveAllConditions()
        {
            // Returns the number of conditions held before removal, not the number actually
            // removed.
            int count = _myConditions.Count;
            // Scans the server-wide condition list under its lock and detaches every condition
            // that points back to this trigger, including any not held in _myConditions.
            lock (mServerManager.ConditionsList)
            {
                foreach (ICondition cond in mServerManager.ConditionsList.Values)
                {
                    if (cond.Trigger == this)
                    {
                        this.RemoveCondition(cond);
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// Execute the referenced <see cref="MacroRecord"/> if ALL conditions for this trigger are True (isTrueNow = true) conditions.
        /// </summary>
        /// <param name="callerCond">The <see cref="ICondition"/> instance that we are called from.</param>
        public void CheckAllConditions(ICondition callerCond)
        {
            if (!mServerManager._isRunning ||
                !this._enabled)
            {
                return;
            }

            // Macro must be set by now; a trigger built with macId -999999 has none, and these
            // checks would throw. The macro only starts when it is enabled and idle (stopped),
            // and a trigger with no conditions never fires.
            if (Macro.Enabled &&
                _myConditions.Count > 0 &&
                Macro.State == (int)EMacroState.STOPPED)
            {
                bool isMacroOn = _myConditions.Count > 0;
                // Example: with three conditions, two true and one false, the loop stops at the
                // false one and the macro does not run. Conditions owned by another trigger are
                // ignored rather than counted as false.
                foreach (ICondition cond in this._myConditions)
                {
                    if (cond.Trigger != this)
                    {
                        continue;
                    }
                    if (!cond.IsTrueNow)
                    {
                        isMacroOn = false;
                        break;
                    }
                }
                if (isMacroOn)
                {
                    Trace.WriteLine("Here 1.0");
                    // Only a device-change condition gets its delay applied before the macro
                    // starts, and this trigger is passed as the source of the run.
                    if(callerCond.ConditionType == ETrigConditionType.DEVICECHANGE)
                    {
                        Trace.WriteLine("Here 1.1");
                        callerCond.DelayBeforeMacroRun();
                    }
                    Trace.WriteLine("Here 2");
                    Macro.ExecMacroOperation(EMacroOperation.RUN, this);
                }
            }
        }

        public int MacroID
        {
            get
            {
                if (Macro == null)
                {
                    return -999999;
                }
                return Macro.ID;
            }
            set
            {
                // Setting the current macro's id does nothing, and setting -999999 leaves the
                // existing macro in place rather than clearing it.
                if ((_macro == null) ||
                      value != _macro.ID)
                {
                    if (value != -999999)
                    {
                        _macro = mServerManager.MacrosList[value];
                    }
                }
            }
        }

        public IList<ICondition> Conditions
        {
            get { return _myConditions; }
        }

        public MacroRecord Macro
        {
            get { return _macro; }
        }

        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        public override string Name
        {
            get { return _name; }
            set { _name = value; }
        }

    }
}
