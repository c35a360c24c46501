namespace SmConnect.Exceptions
{
    /// <summary>
    /// The components SmClient finds: Station Manager, Media Proxy, Media Encoder.
    /// </summary>
    public enum Component
    {
        Sm,
        Mp,
        Me
    }
}
