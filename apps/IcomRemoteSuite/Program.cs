using System;
using System.Windows.Forms;

namespace VelriNia
{
    /// <summary>
    /// Start of the ICOM Remote Suite: cloud or VPN relay between the vehicle's ICOM and a remote PC.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Lang.LoadOrDetect();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
