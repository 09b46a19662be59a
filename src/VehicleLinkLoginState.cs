namespace VelriNia
{
    /// <summary>
    /// The technician's account after a successful TechnicianCloudEngine.AccountAuthenticate; the
    /// session login sends it again.
    /// </summary>
    public static class VehicleLinkLoginState
    {
        public static bool IsAuthenticated;
        public static string Email = "";
        public static string Password = "";
    }
}
