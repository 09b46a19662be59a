using System.Net;

namespace VelriNia
{
    /// <summary>
    /// One IPv4 address of a network adapter as the adapter lists show it.
    /// </summary>
    public class AdapterInfo
    {
        public string Name = "";
        public IPAddress Address = IPAddress.Any;
        public IPAddress Mask = IPAddress.Any;
        public bool IsVpn;

        public override string ToString()
        {
            return Name + " • " + Address + (IsVpn ? " • VPN" : "");
        }
    }
}
