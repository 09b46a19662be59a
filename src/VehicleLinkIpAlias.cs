/*
 * Adds and removes an extra IPv4 address on a named adapter through netsh, with guards for
 * adapters that use DHCP. AddOwned first checks that the address is absent. When the adapter's
 * DHCP state is known to be on, it requires DHCP/static coexistence and stops if that cannot be
 * set. After adding, it re-lists the addresses to verify, rolls back and restores DHCP if DHCP was
 * switched off, and only then registers the alias for session cleanup. RemoveOwned deletes the
 * recorded address and drops its registration; RemoveLegacyMultiIpAliases sweeps every adapter for
 * one fixed address.
 */
using System;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;

namespace VelriNia
{
    public static class VehicleLinkIpAlias
    {
        /// <summary>
        /// Removes embedded quotes and wraps the value in quotes, so an adapter name with spaces
        /// stays one argument. Null becomes an empty quoted string.
        /// </summary>
        private static string Q(string value) { return "\"" + (value ?? "").Replace("\"", "") + "\""; }
        /// <summary>
        /// Searches the address listing that netsh shows for the adapter. Any failure yields false,
        /// which AddOwned reads as the address being absent.
        /// </summary>
        public static bool Exists(string adapterName, string address)
        {
            try
            {
                string output = CloudPortProxy.Run("netsh interface ipv4 show addresses name=" + Q(adapterName));
                // The whole address: 10.0.0.5 is not found inside 10.0.0.50.
                return Regex.IsMatch(output, @"(?<![\d.])" + Regex.Escape(address ?? "") + @"(?![\d.])");
            }
            catch { return false; }
        }
        /// <summary>
        /// Adapter IDs and WMI SettingIDs are compared without braces or surrounding spaces, so
        /// "{ABC}" and "ABC" match.
        /// </summary>
        private static string NormalizeGuid(string value) { return (value ?? "").Trim().Trim('{', '}'); }
        /// <summary>
        /// Returns true only when the DHCP state was actually read, which lets callers tell
        /// "unknown" apart from "off". The adapter is found by name, then matched by GUID against
        /// the IP-enabled WMI configurations. No adapter, no matching configuration, a null
        /// DHCPEnabled or any exception all give false with enabled set to false.
        /// </summary>
        private static bool TryGetDhcpEnabled(string adapterName, out bool enabled)
        {
            enabled = false;
            try
            {
                var adapter = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(x => x != null && string.Equals(x.Name, adapterName, StringComparison.OrdinalIgnoreCase));
                if (adapter == null) return false;
                string adapterId = NormalizeGuid(adapter.Id);
                using (var searcher = new System.Management.ManagementObjectSearcher("SELECT SettingID,DHCPEnabled FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled=True"))
                using (var configs = searcher.Get())
                {
                    foreach (System.Management.ManagementObject config in configs)
                    {
                        string setting = NormalizeGuid(Convert.ToString(config["SettingID"]));
                        if (!string.Equals(setting, adapterId, StringComparison.OrdinalIgnoreCase)) continue;
                        object value = config["DHCPEnabled"];
                        if (value == null) return false;
                        enabled = Convert.ToBoolean(value);
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }
        /// <summary>
        /// Returns the address to DHCP, then DNS, then renews the lease. An exception is logged,
        /// not thrown.
        /// </summary>
        private static void RestoreDhcp(string adapterName, Action<string> log)
        {
            try
            {
                CloudPortProxy.Run("netsh interface ipv4 set address name=" + Q(adapterName) + " source=dhcp");
                CloudPortProxy.Run("netsh interface ipv4 set dnsservers name=" + Q(adapterName) + " source=dhcp");
                CloudPortProxy.Run("ipconfig /renew " + Q(adapterName));
                if (log != null) log("NETZWERK-SCHUTZ: DHCP auf " + adapterName + " automatisch wiederhergestellt.");
            }
            catch (Exception ex) { if (log != null) log("NETZWERK-SCHUTZ: DHCP-Wiederherstellung fehlgeschlagen: " + ex.Message); }
        }
        /// <summary>
        /// Calls netsh.exe directly instead of Run because the exit code is needed. It succeeds
        /// only when the process exits within five seconds with code 0; a process still running is
        /// killed. With store=active, the setting lasts only until the next restart.
        /// </summary>
        private static bool EnableDhcpStaticCoexistence(string adapterName, Action<string> log)
        {
            try
            {
                var psi = new System.Diagnostics.ProcessStartInfo("netsh.exe", "interface ipv4 set interface interface=" + Q(adapterName) + " dhcpstaticipcoexistence=enabled store=active");
                psi.CreateNoWindow = true; psi.UseShellExecute = false; psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
                using (var process = System.Diagnostics.Process.Start(psi))
                {
                    process.StandardOutput.ReadToEnd(); process.StandardError.ReadToEnd();
                    process.WaitForExit(5000);
                    if (!process.HasExited || process.ExitCode != 0)
                    {
                        if (log != null) log("NETZWERK-SCHUTZ: Windows unterstützt DHCP/Static-Coexistence hier nicht. D-CAN WLAN-Bridge wird NICHT aktiviert; DHCP bleibt unverändert.");
                        try { if (!process.HasExited) process.Kill(); } catch { }
                        return false;
                    }
                }
                if (log != null) log("NETZWERK-SCHUTZ: DHCP/Static-Coexistence aktiv • " + adapterName);
                return true;
            }
            catch (Exception ex)
            {
                if (log != null) log("NETZWERK-SCHUTZ: Coexistence konnte nicht gesetzt werden: " + ex.Message + " • D-CAN WLAN-Bridge bleibt aus.");
                return false;
            }
        }
        private static string PrefixToMask(int prefix)
        {
            if (prefix < 0) prefix = 0;
            if (prefix > 32) prefix = 32;
            UInt32 mask = prefix == 0 ? 0 : UInt32.MaxValue << (32 - prefix);
            return string.Format("{0}.{1}.{2}.{3}", (mask >> 24) & 255, (mask >> 16) & 255, (mask >> 8) & 255, mask & 255);
        }
        public static bool AddOwned(string adapterName, IPAddress address, int prefixLength, Action<string> log)
        {
            if (string.IsNullOrWhiteSpace(adapterName) || address == null) return false;
            string addr = address.ToString();
            if (Exists(adapterName, addr))
            {
                if (log != null) log("IP-Alias bereits vorhanden und bleibt unangetastet: " + addr);
                return false;
            }

            bool dhcpBefore = false;
            // An unreadable DHCP state is handled like a static adapter; coexistence is demanded
            // only when DHCP is known to be on.
            bool dhcpStateKnown = TryGetDhcpEnabled(adapterName, out dhcpBefore);
            if (dhcpStateKnown && dhcpBefore && !EnableDhcpStaticCoexistence(adapterName, log)) return false;

            string mask = PrefixToMask(prefixLength);
            string command = "netsh interface ipv4 add address name=" + Q(adapterName) +
                " address=" + addr + " mask=" + mask + " skipassource=true store=active";
            CloudPortProxy.Run(command);

            // netsh kann den Befehl asynchron annehmen. Nur eine tatsächlich gelistete
            // Zusatzadresse gehört VehicleLink.
            Thread.Sleep(250);
            if (!Exists(adapterName, addr))
            {
                // A DHCP adapter gets no retry. The fallback without skipassource and store, which
                // takes netsh defaults for both, runs only on adapters not known to use DHCP.
                if (dhcpStateKnown && dhcpBefore) { if (log != null) log("NETZWERK-SCHUTZ: D-CAN Alias nicht angelegt; DHCP bleibt unangetastet."); return false; }
                CloudPortProxy.Run("netsh interface ipv4 add address name=" + Q(adapterName) + " address=" + addr + " mask=" + mask);
                Thread.Sleep(250);
            }
            if (dhcpStateKnown && dhcpBefore)
            {
                bool dhcpAfter;
                bool dhcpReadable = TryGetDhcpEnabled(adapterName, out dhcpAfter);
                // If adding the alias switched the adapter from DHCP to static, the alias is
                // deleted and DHCP is restored. A state that cannot be read afterwards does not
                // trigger this rollback.
                if (dhcpReadable && !dhcpAfter)
                {
                    try { CloudPortProxy.Run("netsh interface ipv4 delete address name=" + Q(adapterName) + " address=" + addr); } catch { }
                    RestoreDhcp(adapterName, log);
                    if (log != null) log("NETZWERK-SCHUTZ: D-CAN Bridge abgebrochen, weil Windows DHCP verändern wollte.");
                    return false;
                }
            }

            // This final check also covers the fallback add.
            if (!Exists(adapterName, addr))
            {
                if (log != null) log("IP-Alias konnte nicht angelegt werden: " + addr);
                return false;
            }

            var record = new VehicleLinkIpAliasRecord(adapterName, addr, prefixLength);
            // Only an alias confirmed present is registered for session cleanup.
            VehicleLinkSessionCleanup.RegisterIpAlias(record);
            if (log != null) log("Temporärer VehicleLink IP-Alias aktiv: " + addr + "/" + prefixLength + " • " + adapterName);
            return true;
        }
        public static void RemoveExact(VehicleLinkIpAliasRecord record, Action<string> log)
        {
            if (record == null || string.IsNullOrWhiteSpace(record.AdapterName) || string.IsNullOrWhiteSpace(record.Address)) return;
            IPAddress parsed;
            // The address must parse as an IP address, so no other text is appended to the delete
            // command. Nothing checks that the alias still exists.
            if (!IPAddress.TryParse(record.Address, out parsed)) return;
            CloudPortProxy.Run("netsh interface ipv4 delete address name=" + Q(record.AdapterName) + " address=" + record.Address);
            if (log != null) log("Temporärer VehicleLink IP-Alias entfernt: " + record.Address);
        }
        public static void RemoveOwned(VehicleLinkIpAliasRecord record, Action<string> log)
        {
            RemoveExact(record, log);
            // The registration is dropped even when RemoveExact returned early without deleting
            // anything.
            VehicleLinkSessionCleanup.UnregisterIpAlias(record);
        }
        public static void RemoveLegacyMultiIpAliases(Action<string> log)
        {
            try
            {
                var adapters = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();

                foreach (var adapter in adapters)
                {
                    string name = adapter == null ? "" : adapter.Name;
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    // Only adapters with a name that list this exact address are touched. Each one
                    // is re-checked after the delete so the log reports whether it went.
                    if (!Exists(name, "169.254.199.99")) continue;
                    CloudPortProxy.Run("netsh interface ipv4 delete address name=" + Q(name) + " address=169.254.199.99");
                    if (!Exists(name, "169.254.199.99"))
                    {
                        if (log != null) log("Alte VehicleLink MGU/NBT-IP entfernt: 169.254.199.99 • " + name);
                    }
                    else
                    {
                        if (log != null) log("Alte VehicleLink MGU/NBT-IP konnte nicht entfernt werden: 169.254.199.99 • " + name);
                    }
                }
            }
            catch (Exception ex)
            {
                if (log != null) log("Legacy Multi-IP Cleanup: " + ex.Message);
            }
        }
    }
}
