/*
 * Base class for the action editor panels. It is a TableLayoutPanel that places and sizes itself,
 * starts hidden, and has the subclass build its child controls. It then subscribes to each input
 * control's change event, so a single OnControlChange event reports any edit. Subclasses supply
 * CreateControls, ResetControls and ActionCommandText, and may override the data-source hooks.
 */
using System;
using System.Windows.Forms;
using System.Drawing;


using DorsaNia.mControl.Lib;

namespace DorsaNia.mControlEditor
{
    public abstract class ActionTypePanel : TableLayoutPanel
    {
        public abstract void ResetControls();
        protected abstract void CreateControls();
        public abstract string ActionCommandText
        {
            set;
            get;
        }
        /// <summary>
        /// Raised with the edited child control as sender. It fires for typing, selection, check
        /// and date changes on the child controls.
        /// </summary>
        public event EventHandler OnControlChange;

        /// <summary>
        /// CreateControls runs from this base constructor, before any subclass constructor body.
        /// Subclasses must therefore create their controls in CreateControls and not in their own
        /// constructors.
        /// </summary>
        public ActionTypePanel() : base ()
        {
            InitializeComponent();
        }
        
        /// <summary>
        /// SetChangesListener has to run after CreateControls, so that the new child controls are
        /// already in Controls when listeners are attached.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.Dock = DockStyle.Top;
            this.Dock = DockStyle.None;
            this.Location = new Point (20, 40);
            this.Size = new Size(200, 170);
            this.Visible = false;
                        
            CreateControls();
            
            this.ResumeLayout(false);
            this.PerformLayout();
            //
            // Add ControlChanged event for all the controls
            //
            SetChangesListener();
        }

        private void SetChangesListener()
        {
            // Only direct children present at construction get a handler; controls added later are
            // not watched. Labels get AutoSize instead of a handler.
            foreach (Control control in Controls)
            {                
                if (control is TextBox)
                {
                    ((TextBox)control).TextChanged += new EventHandler(ControlChanged);
                }
                else if (control is ComboBox)
                {
                    ((ComboBox)control).SelectedIndexChanged += new EventHandler(ControlChanged);
                }
                else if (control is CheckBox)
                {
                    ((CheckBox)control).CheckedChanged += new EventHandler(ControlChanged);
                }
                else if (control is ListBox)
                {
                    ((ListBox)control).SelectedIndexChanged += new EventHandler(ControlChanged);
                }
                else if (control is ListView)
                {
                    ((ListView)control).SelectedIndexChanged += new EventHandler(ControlChanged);
                }
                else if (control is MonthCalendar)
                {
                    ((MonthCalendar)control).DateChanged += new DateRangeEventHandler(ControlChanged);
                }
                else if (control is Label)
                {
                    ((Label)control).AutoSize = true;
                }
            }
        }

        /// <summary>
        /// Forwards only when someone has subscribed, so panels with no listener raise nothing.
        /// </summary>
        private void ControlChanged(object sender, EventArgs e)
        {
            if (OnControlChange != null)
            {
                OnControlChange(sender, e);
            }
        }

        /// <summary>
        /// Replaces a combo's DataSource while the handler is detached, so the selection change
        /// caused by binding does not fire it. BeginUpdate and EndUpdate hold back repainting until
        /// the swap is done. A null handler skips both the detach and the reattach.
        /// </summary>
        protected void BindCtlDataSource(ComboBox combo, object source, EventHandler handler)
        {
            combo.BeginUpdate();

            if (handler != null)
            {
                combo.SelectedIndexChanged -= handler;
            }

            combo.DataSource = source;

            if (handler != null)
            {
                combo.SelectedIndexChanged += handler;
            }

            combo.EndUpdate();
        }

        /// <summary>
        /// The default hooks do nothing, and GetSelectedItem returns null. Panels with bound combos
        /// override SetControlDataSource.
        /// </summary>
        public virtual void SetControlDataSource(string ctrlName, object source, EventHandler handler) { }
        public virtual object GetSelectedItem(string ctrlName)
        {
            return null;
        }
    }
}
