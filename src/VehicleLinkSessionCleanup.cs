/*
 * Keeps, in two static lists guarded by one lock, the port proxies (listen and connect endpoints)
 * and IP aliases (adapter, address, prefix) that a network session registers. EndNetworkSession
 * takes and clears both lists under the lock, then removes the proxies newest first and the
 * aliases afterwards, outside the lock. A failure on one item is logged, and the remaining items
 * are still removed.
 */
using System;
using System.Collections.Generic;

namespace VelriNia
{
    public class VehicleLinkPortProxyRecord
    {
        public VehicleLinkPortProxyRecord(string listenIp, int listenPort, string connectIp, int connectPort)
        {
            ListenIp = listenIp; ListenPort = listenPort; ConnectIp = connectIp; ConnectPort = connectPort;
        }

        public string ListenIp { get; }
        public int ListenPort { get; }
        public string ConnectIp { get; }
        public int ConnectPort { get; }
    }

    public class VehicleLinkIpAliasRecord
    {
        public VehicleLinkIpAliasRecord(string adapterName, string address, int prefixLength)
        {
            AdapterName = adapterName; Address = address; PrefixLength = prefixLength;
        }

        public string AdapterName { get; }
        public string Address { get; }
        public int PrefixLength { get; }
    }

    /// <summary>
    /// Keeps the port proxies and IP aliases a session created, so that its end removes exactly
    /// those and nothing that someone else set up.
    /// </summary>
    public static class VehicleLinkSessionCleanup
    {
        /// <summary>
        /// One lock serves both lists, so each Register, Unregister and snapshot sees a consistent
        /// list.
        /// </summary>
        private static readonly object sync = new object();
        private static readonly List<VehicleLinkPortProxyRecord> portProxies = new List<VehicleLinkPortProxyRecord>();
        private static readonly List<VehicleLinkIpAliasRecord> ipAliases = new List<VehicleLinkIpAliasRecord>();

        /// <summary>
        /// Contains uses reference equality, because the records do not override Equals. Two
        /// records with equal fields are both kept and both removed later; a null record is
        /// ignored.
        /// </summary>
        public static void RegisterPortProxy(VehicleLinkPortProxyRecord record) { lock (sync) if (record != null && !portProxies.Contains(record)) portProxies.Add(record); }
        public static void UnregisterPortProxy(VehicleLinkPortProxyRecord record) { lock (sync) portProxies.Remove(record); }
        public static void RegisterIpAlias(VehicleLinkIpAliasRecord record) { lock (sync) if (record != null && !ipAliases.Contains(record)) ipAliases.Add(record); }
        public static void UnregisterIpAlias(VehicleLinkIpAliasRecord record) { lock (sync) ipAliases.Remove(record); }

        /// <summary>
        /// A new session first removes what an earlier one in this process left behind.
        /// </summary>
        public static void Begin(string sessionId, Action<string> log)
        {
            EndNetworkSession(log);
            if (log != null) log("Netzwerk-Sitzung begonnen: " + sessionId);
        }

        public static void CleanupVehicleAliases(Action<string> log)
        {
            VehicleLinkIpAliasRecord[] aliases;
            // The snapshot and Clear happen together under the lock, and removal runs without it.
            // A record registered during removal is not in this snapshot and waits for the next
            // cleanup.
            lock (sync) { aliases = ipAliases.ToArray(); ipAliases.Clear(); }
            foreach (var alias in aliases)
                try { VehicleLinkIpAlias.RemoveExact(alias, log); } catch (Exception ex) { if (log != null) log("IP-Alias " + alias.Address + ": " + ex.Message); }
        }

        public static void EndNetworkSession(Action<string> log)
        {
            VehicleLinkPortProxyRecord[] proxies;
            lock (sync) { proxies = portProxies.ToArray(); portProxies.Clear(); }
            // Removed in reverse order of creation.
            for (int i = proxies.Length - 1; i >= 0; i--)
                try { CloudPortProxy.DeleteIfOwned(proxies[i], log); } catch (Exception ex) { if (log != null) log("Portproxy " + proxies[i].ListenPort + ": " + ex.Message); }
            // Aliases are removed only after every proxy in the snapshot has been tried, whether
            // or not its removal threw.
            CleanupVehicleAliases(log);
        }
    }
}
