#region Using Directives

using System;
using System.Windows.Forms;

#endregion

namespace DorsaNia.mControlEditor
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Both rendering settings must be applied before any window is created, so they have
            // to come before Application.Run.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new mControlEditor());
        }

    }
}
