/*
 * Collects a camera's port, user name and password in a left-docked group box and turns them into
 * one pipe-separated options string through GetOptions. ResetControls blanks all three boxes. Both
 * methods are the panel's side of IPanelExtension and work only on the same three text boxes, so
 * they can be called in any order.
 */
#region Using Directives

using System.Windows.Forms;

#endregion

namespace DorsaNia.mControlEditor
{
    public class PanelCamera : UserControl, IPanelExtension
    {

        #region Private Controls

        private System.ComponentModel.IContainer components = null;
        internal GroupBox gbCamera;
        /// <summary>
        /// Masked with '*' on screen only; GetOptions reads Text, which holds the characters as
        /// typed.
        /// </summary>
        internal TextBox tbPassword;
        internal TextBox tbUser;
        internal TextBox tbCameraPort;
        internal Label lbPassword;
        internal Label lbUser;
        internal Label lbCameraPort;

        #endregion Private Controls

        #region Public Construction & Destruction

        public PanelCamera()
        {
            InitializeComponent();
        }

        #endregion Public Construction & Destruction

        #region Public Implementation of IPanelExtension

        /// <summary>
        /// This packs the fields into one pipe-separated string: port, user, password, then two
        /// fixed fields. For example, port 8080, user "cam" and password "pw" give
        /// "8080|cam|pw|false|00". A '|' typed into any box would shift every field after it, so
        /// it is refused.
        /// </summary>
        public string GetOptions()
        {
            // Empty boxes pass this check, so after ResetControls the result is "|||false|00",
            // which still has five fields.
            if ((tbCameraPort.Text + tbUser.Text + tbPassword.Text).IndexOf('|') >= 0)
                throw new System.ArgumentException("The camera's port, user and password can't hold '|'.");
            return string.Format("{0}|{1}|{2}|false|00",
                tbCameraPort.Text, tbUser.Text, tbPassword.Text);
        }
        public void ResetControls()
        {
            tbCameraPort.Text = 
                tbUser.Text = 
                    tbPassword.Text = string.Empty;
            
        }

        #endregion Public Implementation of IPanelExtension

        #region From W|Designer

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// gbCamera is created hidden (Visible = false) and holds every other control, so the panel
        /// shows nothing until gbCamera.Visible is set to true.
        /// </summary>
        private void InitializeComponent()
        {
            this.gbCamera = new System.Windows.Forms.GroupBox();
            this.tbPassword = new System.Windows.Forms.TextBox();
            this.tbUser = new System.Windows.Forms.TextBox();
            this.tbCameraPort = new System.Windows.Forms.TextBox();
            this.lbPassword = new System.Windows.Forms.Label();
            this.lbUser = new System.Windows.Forms.Label();
            this.lbCameraPort = new System.Windows.Forms.Label();
            this.gbCamera.SuspendLayout();
            this.SuspendLayout();
            //
            // gbCamera
            //
            this.gbCamera.Controls.Add(this.tbPassword);
            this.gbCamera.Controls.Add(this.tbUser);
            this.gbCamera.Controls.Add(this.tbCameraPort);
            this.gbCamera.Controls.Add(this.lbPassword);
            this.gbCamera.Controls.Add(this.lbUser);
            this.gbCamera.Controls.Add(this.lbCameraPort);
            this.gbCamera.Dock = System.Windows.Forms.DockStyle.Left;
            this.gbCamera.Location = new System.Drawing.Point(0, 0);
            this.gbCamera.Name = "gbCamera";
            this.gbCamera.Size = new System.Drawing.Size(144, 217);
            this.gbCamera.TabIndex = 32;
            this.gbCamera.TabStop = false;
            this.gbCamera.Text = "Camera";
            this.gbCamera.Visible = false;
            //
            // tbPassword
            //
            this.tbPassword.Location = new System.Drawing.Point(16, 168);
            this.tbPassword.Name = "tbPassword";
            this.tbPassword.PasswordChar = '*';
            this.tbPassword.Size = new System.Drawing.Size(100, 20);
            this.tbPassword.TabIndex = 5;
            //
            // tbUser
            //
            this.tbUser.Location = new System.Drawing.Point(16, 112);
            this.tbUser.Name = "tbUser";
            this.tbUser.Size = new System.Drawing.Size(100, 20);
            this.tbUser.TabIndex = 3;
            //
            // tbCameraPort
            //
            this.tbCameraPort.Location = new System.Drawing.Point(16, 56);
            this.tbCameraPort.Name = "tbCameraPort";
            this.tbCameraPort.Size = new System.Drawing.Size(100, 20);
            this.tbCameraPort.TabIndex = 1;
            //
            // lbPassword
            //
            this.lbPassword.AutoSize = true;
            this.lbPassword.Location = new System.Drawing.Point(16, 152);
            this.lbPassword.Name = "lbPassword";
            this.lbPassword.Size = new System.Drawing.Size(53, 13);
            this.lbPassword.TabIndex = 4;
            this.lbPassword.Text = "Password";
            //
            // lbUser
            //
            this.lbUser.AutoSize = true;
            this.lbUser.Location = new System.Drawing.Point(16, 96);
            this.lbUser.Name = "lbUser";
            this.lbUser.Size = new System.Drawing.Size(29, 13);
            this.lbUser.TabIndex = 2;
            this.lbUser.Text = "User";
            //
            // lbCameraPort
            //
            this.lbCameraPort.AutoSize = true;
            this.lbCameraPort.Location = new System.Drawing.Point(16, 40);
            this.lbCameraPort.Name = "lbCameraPort";
            this.lbCameraPort.Size = new System.Drawing.Size(27, 13);
            this.lbCameraPort.TabIndex = 0;
            this.lbCameraPort.Text = "Port";
            //
            // PanelCamera
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.gbCamera);
            this.Name = "PanelCamera";
            this.Size = new System.Drawing.Size(153, 217);
            this.gbCamera.ResumeLayout(false);
            this.gbCamera.PerformLayout();
            this.ResumeLayout(false);
        }
        #endregion

    }
}
