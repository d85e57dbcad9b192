/*
 * Loads the saved settings and applies the saved culture to the UI thread before any form exists,
 * so the first texts already use it. It then runs the main window until that window closes.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;

namespace Mirorel.KC501.Studio
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            AppContext.Default.LoadSettings();
            if (AppContext.Default.IsNeedChangeCulture)
            {
                Thread.CurrentThread.CurrentUICulture = new CultureInfo(AppContext.Default.Culture);
                Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture;
            }
            Application.EnableVisualStyles();
            Application.Run(new frmMain());
        }
    }
}
