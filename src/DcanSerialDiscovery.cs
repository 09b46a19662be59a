/*
 * Lists serial ports likely to belong to a USB K+DCAN style adapter. Port names from SerialPort
 * seed a dictionary, and a WMI query of Plug and Play entities then fills in the display name and
 * device ID for ports already in it. Keyword matching flags likely adapters, which are returned
 * sorted by port number. If none match, any port described as USB is returned instead.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text.RegularExpressions;

namespace VelriNia
{
    public sealed class DcanSerialDevice
    {
        public string PortName = "";
        public string DisplayName = "";
        public string PnpId = "";
        public bool LikelyKdcan;
        public override string ToString(){ return PortName + (string.IsNullOrWhiteSpace(DisplayName) ? "" : " • " + DisplayName); }
    }

    public static class DcanSerialDiscovery
    {
        static readonly Regex PortRegex = new Regex(@"\((COM\d+)\)", RegexOptions.IgnoreCase);
        public static List<DcanSerialDevice> FindAll(Action<string> log)
        {
            // Keys ignore case, so a port name read from WMI text finds the entry created from
            // GetPortNames.
            var map = new Dictionary<string, DcanSerialDevice>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in SerialPort.GetPortNames()) map[p] = new DcanSerialDevice{ PortName=p, DisplayName="Serieller Anschluss" };
            try
            {
                using (var searcher = new System.Management.ManagementObjectSearcher("SELECT Name,PNPDeviceID FROM Win32_PnPEntity WHERE Name IS NOT NULL"))
                foreach (System.Management.ManagementObject o in searcher.Get())
                {
                    string name = Convert.ToString(o["Name"] ?? "");
                    var m = PortRegex.Match(name); if (!m.Success) continue;
                    string port = m.Groups[1].Value.ToUpperInvariant();
                    // WMI only enriches enumerated ports and never adds new ones.
                    if (!map.ContainsKey(port)) continue;
                    string pnp = Convert.ToString(o["PNPDeviceID"] ?? "");
                    map[port].DisplayName = name; map[port].PnpId = pnp;
                }
            }
            catch(Exception ex){ if(log!=null) log("D-CAN COM Gerätebeschreibung: "+ex.Message); }
            foreach (var d in map.Values)
            {
                string t = ((d.DisplayName??"")+" "+(d.PnpId??"")).ToUpperInvariant();
                // Markers are matched against the uppercased name plus device ID, so a vendor ID
                // inside the device ID string is enough.
                d.LikelyKdcan = t.Contains("VID_0403") || t.Contains("FTDI") || t.Contains("FT232") || t.Contains("K+DCAN") || t.Contains("D-CAN") || t.Contains("USB SERIAL PORT") || t.Contains("USB-SERIAL") || t.Contains("CH340") || t.Contains("CH341") || t.Contains("VID_1A86") || t.Contains("VID_10C4");
            }
            var list = map.Values.Where(x=>x.LikelyKdcan).OrderBy(x=>PortNumber(x.PortName)).ToList();
            // The fallback matches "USB" anywhere in the name or device ID, ignoring case.
            if(list.Count==0) list = map.Values.Where(x=>((x.DisplayName??"")+" "+(x.PnpId??"")).IndexOf("USB",StringComparison.OrdinalIgnoreCase)>=0).OrderBy(x=>PortNumber(x.PortName)).ToList();
            foreach(var d in list) if(log!=null) log("K+DCAN Kandidat: "+d.PortName+" • "+d.DisplayName);
            return list;
        }
        /// <summary>
        /// For example, "COM12" gives 12, while a name with no digits gives 999 and sorts last.
        /// </summary>
        static int PortNumber(string name){ int n; return int.TryParse(Regex.Replace(name??"","[^0-9]",""), out n)?n:999; }
    }
}
