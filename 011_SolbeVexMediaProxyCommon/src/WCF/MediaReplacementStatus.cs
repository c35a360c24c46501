namespace SolbeVex.MediaProxy.Common.WCF
{
    /// <summary>
    /// Availability state of replacement media reported by the multiplexer.
    /// </summary>
    public enum MediaReplacementStatus
    {
        NotAvailable,
        Loading,
        Available,
        MediaFormatNotSet,
        NotSupported,
        Disabled
    }
}
