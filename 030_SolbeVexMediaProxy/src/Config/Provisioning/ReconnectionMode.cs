namespace SolbeVex.MediaProxy.Config.Provisioning
{
    /// <summary>
    /// Main goes back to the highest-priority relay (MediaRouter); Sticky stays on the relay it has
    /// (MultiMrMediaRouter).
    /// </summary>
    public enum ReconnectionMode
    {
        Main,
        Sticky
    }
}
