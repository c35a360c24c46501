namespace SolbeVex.MediaProxy.Format
{
    /// <summary>
    /// Whether MrStream runs the relay link over TLS.
    /// </summary>
    public enum EncryptionParams
    {
        None,
        Enabled
    }
}
