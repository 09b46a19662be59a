using System;
using System.Windows.Forms;

namespace VelriNia
{
    /// <summary>
    /// Start of the VehicleLink Agent, which the customer runs at the car.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Lang.LoadOrDetect();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // True when an update has been handed to the installer: this process ends at once.
            if (VehicleLinkUpdater.StartupCheckAndApply()) return;
            Application.Run(new SupportAgentForm());
        }
    }
}
