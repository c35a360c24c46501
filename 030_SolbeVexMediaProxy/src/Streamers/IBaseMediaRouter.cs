namespace SolbeVex.MediaProxy.Streamers
{
    /// <summary>
    /// Marks the routers that push a mount's packets to media relays.
    /// </summary>
    public interface IBaseMediaRouter
    {
    }
}
