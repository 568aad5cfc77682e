using System;
using System.ComponentModel;
using System.Web.UI.WebControls;
using API;

namespace mControl
{
    public class ActionList : System.Web.UI.Page
    {
        #region Web Form Designer generated code
        /// <summary>
        /// InitializeComponent attaches no handlers, so this page adds nothing beyond the base
        /// OnInit behavior.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            //
            // CODEGEN: This call is required by the ASP.NET Web Form Designer.
            //
            InitializeComponent();
            base.OnInit(e);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {

        }
        #endregion
    }
}
