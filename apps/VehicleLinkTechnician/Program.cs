using System;
using System.Windows.Forms;

namespace VelriNia
{
    /// <summary>
    /// Start of the VehicleLink Technician, which the technician runs at the remote PC.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Lang.LoadOrDetect();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // An EDIABAS configuration left switched by an interrupted session is put back first.
            EdiabasConfigManager.RecoverStaleBackup(null);
            VehicleLinkEdiabasLibDcan.RecoverStaleBackup(null);
            // Without a valid licence the activation comes next; the window opens either way and
            // shows the licence state.
            if (!LicenseManager.ValidateCurrent().Valid)
            {
                using (var activation = new ActivationForm()) activation.ShowDialog();
            }
            VehicleLinkSubscription.StartBackgroundRefresh();
            Application.Run(new TechnicianForm());
        }
    }
}
