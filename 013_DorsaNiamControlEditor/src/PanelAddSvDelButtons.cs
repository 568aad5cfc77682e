/*
 * Base panel for the editor's record forms: a strip docked at the bottom holds Add, Save and
 * Delete, and SetButtonsView chooses which of them show. Add and Save share one position and are
 * never visible together. The constructor starts in the Add view with both disabled, and a
 * subclass calls EnableButtons once one of its controls changes.
 */
#region Using Directives

using System;
using System.Windows.Forms;

#endregion

namespace DorsaNia.mControlEditor
{
    /// <summary>
    /// Whether an editor panel adds a new record or edits the selected one.
    /// </summary>
    public enum AddEditOp
    {
        Add,
        Edit
    }

    /// <summary>
    /// Base of the editor panels: the Add, Save and Delete buttons along the bottom. Add shows
    /// for a new record, Save and Delete for the selected one. Add and Save stay disabled until
    /// a control of the panel changes and calls EnableButtons.
    /// </summary>
    public class PanelAddSvDelButtons : UserControl
    {

        #region Private Controls

        private System.Windows.Forms.Panel plButtons;
        private System.Windows.Forms.Button btAdd;
        private System.Windows.Forms.Button btSave;
        private System.Windows.Forms.Button btDelete;

        #endregion Private Controls

        #region Public Construction & Destruction

        public PanelAddSvDelButtons()
        {
            InitializeComponent();
            SetButtonsView(AddEditOp.Add);
        }

        /// <summary>
        /// Disables Add and Save again; the subclasses then blank their own controls.
        /// </summary>
        public virtual void ResetControls()
        {
            // Visibility stays as the last SetButtonsView call left it; only the enabled state is
            // reset.
            btAdd.Enabled = btSave.Enabled = false;
        }

        #endregion Public Construction & Destruction

        #region Public Methods

        public void SetButtonsView(AddEditOp operation)
        {
            btAdd.Visible = operation == AddEditOp.Add;
            btSave.Visible = btDelete.Visible = operation == AddEditOp.Edit;
            // Switching views disables Add and Save again, so a new or freshly selected record
            // cannot be added or saved before an edit.
            btAdd.Enabled = btSave.Enabled = false;
        }

        #endregion Public Methods

        #region Protected Methods

        /// <summary>
        /// Delete's enabled state is never changed in this class, so it is usable whenever it
        /// shows.
        /// </summary>
        protected void EnableButtons()
        {
            btAdd.Enabled = btSave.Enabled = true;
        }

        #endregion Protected Methods

        #region Public Properties

        public Button AddButton
        {
            get { return btAdd; }
        }
        public Button SaveButton
        {
            get { return btSave; }
        }
        public Button DeleteButton
        {
            get { return btDelete; }
        }

        #endregion Public Properties

        /// <summary>
        /// Add and Save are both placed at (5,3), and Delete sits beside them at x = 75.
        /// </summary>
        private void InitializeComponent()
        {
            this.plButtons = new System.Windows.Forms.Panel();
            this.btAdd = new System.Windows.Forms.Button();
            this.btSave = new System.Windows.Forms.Button();
            this.btDelete = new System.Windows.Forms.Button();
            this.plButtons.SuspendLayout();
            this.SuspendLayout();
            //
            // plButtons
            //
            this.plButtons.Controls.Add(this.btAdd);
            this.plButtons.Controls.Add(this.btSave);
            this.plButtons.Controls.Add(this.btDelete);
            this.plButtons.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.plButtons.Name = "plButtons";
            this.plButtons.Size = new System.Drawing.Size(200, 30);
            this.plButtons.TabIndex = 100;
            //
            // btAdd
            //
            this.btAdd.Location = new System.Drawing.Point(5, 3);
            this.btAdd.Name = "btAdd";
            this.btAdd.Size = new System.Drawing.Size(65, 23);
            this.btAdd.TabIndex = 0;
            this.btAdd.Text = "Add";
            //
            // btSave
            //
            this.btSave.Location = new System.Drawing.Point(5, 3);
            this.btSave.Name = "btSave";
            this.btSave.Size = new System.Drawing.Size(65, 23);
            this.btSave.TabIndex = 1;
            this.btSave.Text = "Save";
            //
            // btDelete
            //
            this.btDelete.Location = new System.Drawing.Point(75, 3);
            this.btDelete.Name = "btDelete";
            this.btDelete.Size = new System.Drawing.Size(65, 23);
            this.btDelete.TabIndex = 2;
            this.btDelete.Text = "Delete";
            //
            // PanelAddSvDelButtons
            //
            this.Controls.Add(this.plButtons);
            this.Name = "PanelAddSvDelButtons";
            this.Size = new System.Drawing.Size(200, 260);
            this.plButtons.ResumeLayout(false);
            this.ResumeLayout(false);
        }

    }
}
