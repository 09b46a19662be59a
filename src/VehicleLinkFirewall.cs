using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace VelriNia
{
    public static class VehicleLinkFirewall
    {
        private const string ProgramRule = "VehicleLink Agent";
        private const string UdpRule = "VehicleLink Agent UDP";

        /// <summary>
        /// Adds the agent's inbound rules that are missing: one for the agent program and one for
        /// the UDP answers of ICOM (SLP 427), ENET (HSFZ 6811) and DoIP (13400) to its broadcasts.
        /// Adding needs administrator rights; without them, or without netsh, it only logs. Never
        /// throws.
        /// </summary>
        public static void RepairAgent(Action<string> log)
        {
            try
            {
                if (!RuleExists(ProgramRule))
                    RunNetsh("advfirewall firewall add rule name=\"" + ProgramRule + "\" dir=in action=allow program=\"" + Application.ExecutablePath + "\" enable=yes");
                if (!RuleExists(UdpRule))
                    RunNetsh("advfirewall firewall add rule name=\"" + UdpRule + "\" dir=in action=allow protocol=UDP remoteport=427,6811,13400");
                bool active = RuleExists(ProgramRule) && RuleExists(UdpRule);
                if (log != null) log(active ? "Firewall: VehicleLink Agent Regeln aktiv" : "Firewall-Warnung: VehicleLink Agent Regeln konnten nicht gesetzt werden (Administratorrechte?)");
            }
            catch (Exception ex) { if (log != null) log("Firewall-Fehler: " + ex.Message); }
        }

        private static bool RuleExists(string name)
        {
            // netsh ends with exit code 1 when no rule matches the name.
            return RunNetsh("advfirewall firewall show rule name=\"" + name + "\"");
        }

        /// <summary>
        /// True when netsh ended with exit code 0 within 2.5 s; any failure, such as no netsh on
        /// this system, gives false.
        /// </summary>
        private static bool RunNetsh(string args)
        {
            try
            {
                var psi = new ProcessStartInfo("netsh", args) { CreateNoWindow = true, UseShellExecute = false };
                using (var p = Process.Start(psi))
                    return p.WaitForExit(2500) && p.ExitCode == 0;
            }
            catch { return false; }
        }
    }
}
