using System;
using Microsoft.MediaCenter.UI;

namespace mControl
{
    /// <summary>Setup Class for the Camera</summary>
    public class CameraSetup : ModelItem
    {
        private object cameraObj;
        private DeviceItem cameraItem;
        private Timer _timer;
        int ticks;

        string _url = "http://localhost:29990/images/common/mhome.gif";

        /// <summary>Used to update or get the current picture for a camera</summary>
        /// <returns>String containing the URL of the current cam pic</returns>
        public string URL
        {
            get { return _url; }
            set
            {
                _url = value;
                FirePropertyChanged("URL");
            }
        }

        

        /// <summary>Constructor</summary>
        public CameraSetup()
        {
            // The timer rebuilds the snapshot URL every second, and the ticks counter gives a
            // changing query string on models that use it.
            _timer = new Timer(this);
            _timer.Interval = 1000;
            _timer.Tick += (e, h) =>
            {
                getCamImgUrl();
            };
            _timer.Enabled = true;
            getCamImgUrl();
        }

        /// <summary>Intialize is used to store device information.</summary>
        public void initialize(object Option)
        {
            DeviceItem Options = (DeviceItem)Option;
            cameraItem = Options;
        }

        /// <summary>Returns the URL of the current camera image</summary>
        /// <returns>string containing the camera image URL</returns>
        public string getCamImgUrl()
        {
            if (cameraItem != null) {
                string camUrl = "";

                string[] options = cameraItem.Options.Split('|');
                // The first '|' field of the device options is the camera's port.
                string Port = options[0];

                switch (cameraItem.Module.ToUpper()) { 
                    case "AXIS 21X":
                        camUrl = "axis-cgi/jpg/image.cgi?" + ticks.ToString();
                        break;
                    case "DLINK - 900":
                        camUrl = "IMAGE.JPG";
                        break;
                    case "DLINK - 2100":
                    case "DLINK - 5300":
                        camUrl = "cgi-bin/video.jpg?size=2&ticks=" + ticks.ToString();
                        break;
                    case "DLINK - 3200":
                        camUrl = "cgi-bin/video.jpg?size=2";
                        break;
                    case "PANACAM":
                        camUrl = "ImageViewer?Mode=Motion&Resolution=320x280&Quality=Standard&Interval=60";
                        break;
                    default:
                        camUrl = "cgi-bin/video.jpg";
                        break;
                }
                
                ticks++;
                // Setting URL raises the property change, which makes the bound image reload.
                URL = String.Format("http://{0}:{1}/{2}", cameraItem.Address, Port, camUrl);
                return URL;

            }
            return "http://unknown/";

        }

        /// <summary>Returns the URL string to be used to display motion</summary>
        /// <returns>string containing the motion URL string</returns>
        public string getCamMotionUrl()
        {
            string camURL = "http://unknown/";

            return camURL;
        }

        public void sendCamCommand()
        {
        }


    }
}
