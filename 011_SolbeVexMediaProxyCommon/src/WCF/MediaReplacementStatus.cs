namespace SolbeVex.MediaProxy.Common.WCF
{
    /// <summary>
    /// Availability state of replacement media reported by the multiplexer. It crosses WCF by
    /// name, so the one enum holds both the names first given here and those the Media Proxy's
    /// multiplexers report.
    /// </summary>
    public enum MediaReplacementStatus
    {
        NotAvailable,
        Loading,
        Available,
        MediaFormatNotSet,
        NotSupported,
        Disabled,
        MediaReplacementDisabled,
        ReplacementFileReady,
        ReplacementFileUnavailable,
        Error,
        Stopped,
        Exception
    }
}
