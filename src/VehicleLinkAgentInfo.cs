namespace VelriNia
{
    public static class VehicleLinkAgentInfo
    {
        /// <summary>
        /// For example "VehicleLink V1.7.1.16 • Remote Diagnostics • Vehicle Agent".
        /// </summary>
        public static string WindowTitle
        {
            get { return VehicleLinkProduct.Name + " " + VehicleLinkProduct.VersionLabel + " • " + Lang.T("Ferndiagnose • Fahrzeug-Agent", "Remote Diagnostics • Vehicle Agent", "Uzaktan Teşhis • Araç Ajanı"); }
        }
    }
}
