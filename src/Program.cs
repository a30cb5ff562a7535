/*
 * Entry point: exits at once if another copy is running, since FWUtil.AlreadyRunning has already
 * activated its window; otherwise runs the main form's message loop.
 */
using System;
using System.Windows.Forms;

namespace FWLogBeta
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            if (FWUtil.AlreadyRunning() == true)
            {
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new frmMain());            
        }        
    }
}
