/*
 * A small fixed-size dialog with a picture banner across the top, a bordered label holding the
 * version text, and an OK button that closes the form. The label text is assigned in the
 * constructor, after InitializeComponent has created the label. Clicking the label starts explorer
 * with the website link as its argument through ExecProcess and does not wait for it. Any
 * exception from that path is shown in a message box and not passed on to the caller.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace DorsaNia.mControlEditor
{
	/// <summary>
	/// Summary description for About.
	/// </summary>
	public class About : System.Windows.Forms.Form
	{
        /// <summary>
        /// The argument passed to explorer when the about label is clicked.
        /// </summary>
        private const string WEB_SITE_LINK = "http://www.dorsania.com/";

        private System.Windows.Forms.PictureBox pictureBox1;
		private System.Windows.Forms.Label lb_about;
        /// <summary>
        ///    Required designer variable.
        /// </summary>
		private System.ComponentModel.Container components = null;
        private System.Windows.Forms.Button bt_ok;

		public About()
		{

            InitializeComponent();
               
            // Must come after InitializeComponent, because lb_about is null until then. Each "\n"
            // starts a new line inside the fixed 250x96 label.
            lb_about.Text = "mControl™ Editor v1.50\nCopyright © 2006-2007 DorsaNia, Inc. For further info, check our website at\nhttp://www.dorsania.com/";
		
        }

        /// <summary>
        ///    Clean up any resources being used.
        /// </summary>
		protected override void Dispose( bool disposing )
		{
			// The container is disposed only on an explicit Dispose; base.Dispose runs in both
			// cases.
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
		private void InitializeComponent()
		{
            System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(About));
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.lb_about = new System.Windows.Forms.Label();
            this.bt_ok = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // pictureBox1
            // 
            this.pictureBox1.Dock = System.Windows.Forms.DockStyle.Top;
            this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
            this.pictureBox1.Location = new System.Drawing.Point(0, 0);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(266, 72);
            this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.pictureBox1.TabIndex = 6;
            this.pictureBox1.TabStop = false;
            // 
            // lb_about
            // 
            this.lb_about.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.lb_about.Location = new System.Drawing.Point(8, 80);
            this.lb_about.Name = "lb_about";
            this.lb_about.Size = new System.Drawing.Size(250, 96);
            this.lb_about.TabIndex = 7;
            this.lb_about.Click += new System.EventHandler(this.lb_about_Click);
            // 
            // bt_ok
            // 
            this.bt_ok.Location = new System.Drawing.Point(96, 184);
            this.bt_ok.Name = "bt_ok";
            this.bt_ok.TabIndex = 8;
            this.bt_ok.Text = "OK";
            this.bt_ok.Click += new System.EventHandler(this.bt_ok_Click);
            // 
            // About
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(266, 216);
            this.Controls.Add(this.bt_ok);
            this.Controls.Add(this.lb_about);
            this.Controls.Add(this.pictureBox1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "About";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "About mControl Editor";
            this.ResumeLayout(false);

        }
		#endregion

        private void lb_about_Click(object sender, System.EventArgs e)
        {
            try
            {
                // ErrorDialog is off, so a failed start surfaces only as an exception, which
                // ExecProcess catches. With UseShellExecute off, "explorer" is started as an
                // executable.
                System.Diagnostics.Process ps = new System.Diagnostics.Process();
                ps.StartInfo.ErrorDialog = false;
                ps.StartInfo.UseShellExecute = false;
                ps.StartInfo.CreateNoWindow = true;
                // wait is false, so the click handler returns as soon as explorer starts.
                ExecProcess(ps, "explorer", WEB_SITE_LINK, false);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
        }

        /// <summary>
        /// Fills in the file name and arguments on a Process that the caller has already
        /// configured, then starts it. It blocks until exit only when wait is true. Start failures
        /// are caught and reported here, so the caller's catch sees only errors raised before this
        /// call.
        /// </summary>
        private void ExecProcess (System.Diagnostics.Process p, string name, string arg, bool wait)
        {
            try
            {
                p.StartInfo.FileName = name;
                p.StartInfo.Arguments = arg;
                p.Start();
                if (wait)
                {
                    p.WaitForExit();
                }
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
        }

        private void bt_ok_Click(object sender, System.EventArgs e)
        {
            // Closing is the only action; the form sets no DialogResult.
            this.Close();
        }
	}
}
