/*
 * Starts Windows Forms and runs UpdateDialog, whose constructor begins the update.
 */
using System;
using System.Windows.Forms;

namespace Lanlara.UpdateHelper
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The message loop ends when the dialog closes.
            Application.Run(new UpdateDialog());
        }
    }
}
