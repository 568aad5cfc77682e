/*
 * Exposes actions and a clock to the Media Center markup. automationCommand passes device commands
 * and macro runs to the server connection held in LibLink, and opens the settings page or camera
 * view. Clock keeps a Time string that a UI timer refreshes once per second, raising a change
 * notice when the text differs.
 */
using System;
using Microsoft.MediaCenter.UI;
using Microsoft.MediaCenter.Hosting;

namespace mControl
{
    public class automationCommand : ModelItem
    {
        public void sendCommand(string devID, string command)
        {
            // Convert.ToInt32 throws FormatException for a non-numeric ID and turns null into 0,
            // so the ID must be the decimal device number.
            mControl.Code.LibLink._mServer.SendCommand(Convert.ToInt32(devID), command);
        }

        public void sendMacCommand(string macID)
        {
            mControl.Code.LibLink._mServer.RunMacro(Convert.ToInt32(macID));
        }

        public void gotoSettings()
        {
            AddInHost.Current.MediaCenterEnvironment.NavigateToPage(Microsoft.MediaCenter.PageId.ExtensibilityUrl, Application.ServerUrl + "Settings.aspx" );
        }

        public void gotoCameraView()
        {
            AddInHost.Current.MediaCenterEnvironment.NavigateToPage(Microsoft.MediaCenter.PageId.ExtensibilityUrl, "resx://mControlMCML/mControl.Resources/ViewCamera");
        }
    }

    public class navigateTo : ModelItem
    {
        public void gotoSettings()
        {
            AddInHost.Current.MediaCenterEnvironment.NavigateToPage(Microsoft.MediaCenter.PageId.ExtensibilityUrl, Application.ServerUrl + "Settings.aspx");
        }

        public void gotoCameraView()
        {
        }
    }

    public class Clock : ModelItem
    {
        // private
        private Timer _timer;
        private string _time = string.Empty;

        // construct and init time
        public Clock()
        {
            // start clock
            _timer = new Timer(this);
            _timer.Interval = 1000;
            _timer.Tick += delegate
            {
                RefreshTime();
            };
            _timer.Enabled = true;

            // Sets Time at once so bindings see a value before the first tick a second later.
            RefreshTime();
        }

        public string Time
        {
            get { return _time; }
            set
            {
                if (_time != value)
                {
                    _time = value;
                    FirePropertyChanged("Time");
                }
            }
        }

        private void RefreshTime()
        {
            Time = System.DateTime.Now.ToString();
        }

    }
}
