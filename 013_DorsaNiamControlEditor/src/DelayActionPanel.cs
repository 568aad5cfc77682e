/*
 * Editor for a delay action. It has three text boxes for hours, minutes and seconds, plus a fixed
 * list of random-minute choices. ActionCommandText builds the "time|random" string from these
 * controls. Assigning such a string splits it back into the text boxes and the combo.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DorsaNia.mControlEditor
{
    class DelayActionPanel : ActionTypePanel
    {
        //
        // Components
        //
        private Label   lblHour;
        private Label   lblMinute;
        private Label   lblSecond;
        private Label   lblRandom;

        private TextBox txtHour;
        private TextBox txtMinute;
        private TextBox txtSecond;

        private ComboBox cboRandom;
        #region Private Methods
        protected override void CreateControls()
        {
            lblHour      = new Label();
            lblMinute    = new Label();
            lblSecond    = new Label();
            lblRandom    = new Label();
            
            txtHour      = new TextBox();
            txtMinute    = new TextBox();
            txtSecond    = new TextBox();

            cboRandom    = new ComboBox();

            lblHour.Text = "Hour(s):";
            lblMinute.Text = "Minutes(s):";
            lblSecond.Text = "Second(s):";
            lblRandom.Text = "Random (min.)";

            // Labels are 80 pixels wide and the text boxes beside them are 120.
            lblHour.Size = lblMinute.Size = lblSecond.Size = lblSecond.Size = new Size(80, 20);
            txtHour.Size = txtMinute.Size = txtSecond.Size = txtSecond.Size = new Size(120, 20);

            cboRandom.DropDownStyle = ComboBoxStyle.DropDownList;
            // The items are strings, so Util.SetComboIndex can match the text after '|' against
            // them. The getter also writes the chosen string unchanged.
            cboRandom.Items.AddRange(new object [] 
            {"0", "2", "3", "5", "10", "15", "20", "25", "30", "35", "40", "45", "50", "55", "60"});

            Controls.Add(lblHour);
            Controls.Add(txtHour);
            Controls.Add(lblMinute);
            Controls.Add(txtMinute);
            Controls.Add(lblSecond);
            Controls.Add(txtSecond);
            Controls.Add(lblRandom);
            Controls.Add(cboRandom);

        }
        #endregion

        #region Public Methods
        public override string ActionCommandText
        {
            get
            {
                // Builds "hours:minutes:seconds|random" from the typed texts, carried into whole
                // units, for example "1:30:0|5"; a delay of a day or more gets a "days." prefix.
                // With no random choice the part after '|' is empty, for example "1:30:0|".
                TimeSpan delay = new TimeSpan(int.Parse(txtHour.Text), int.Parse(txtMinute.Text), int.Parse(txtSecond.Text));
                // int.Parse throws on empty or non-numeric text, so every box needs a whole number
                // before this is read. For example, 25 hours gives Days 1 and Hours 1, so the
                // result is "1.1:0:0".
                string time = delay.Days > 0
                    ? String.Format("{0}.{1}:{2}:{3}", delay.Days, delay.Hours, delay.Minutes, delay.Seconds)
                    : String.Format("{0}:{1}:{2}", delay.Hours, delay.Minutes, delay.Seconds);
                return String.Format("{0}|{1}", time, cboRandom.SelectedItem);
            }
            set
            {
                // Expects a '|' in the value. Without one, temp has a single element and temp[1]
                // throws.
                string[] temp = value.Split('|');

                // TimeSpan.Parse reads both forms the getter writes, "h:m:s" and "d.h:m:s".
                TimeSpan tspan = TimeSpan.Parse(temp[0]);

                // TotalHours folds whole days back into the hour box. For example, "1.2:30:0"
                // gives 26 hours, 30 minutes and 0 seconds. The cast drops the fraction, which the
                // minute and second boxes already hold.
                txtHour.Text   = ((int)tspan.TotalHours).ToString();
                txtMinute.Text = tspan.Minutes.ToString();
                txtSecond.Text = tspan.Seconds.ToString();

                // A random value not in the list clears the combo selection instead of throwing.
                Util.SetComboIndex(cboRandom, temp[1]);
            }
        }

        public override void ResetControls()
        {
            // Setting "0" keeps the getter's int.Parse calls from failing. Index -1 leaves the
            // random part empty.
            txtHour.Text = txtMinute.Text = txtSecond.Text =  "0";
            cboRandom.SelectedIndex = -1;
        }
        #endregion

	}
}
