namespace SolbeVex.Common.UI.ApplicationControl
{
    /// <summary>
    /// Settings of the client add-in that runs in this AppDomain, set by the add-in when the host
    /// initializes it.
    /// </summary>
    public static class ClientSettings
    {
        /// <summary>
        /// Whether the user runs the Station Manager client as an administrator.
        /// </summary>
        public static bool IsAdmin { get; set; }
    }
}
