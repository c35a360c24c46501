namespace SolbeVex.MediaProxy.Processors
{
    /// <summary>
    /// Version of the now playing enhancement service a mount asks (NpeEngine).
    /// </summary>
    public enum NpeVersion
    {
        None,
        V1,
        V2,
        V3
    }
}
