using System.ComponentModel;

namespace SolbeVex.MediaProxy.Format
{
    /// <summary>
    /// Content types of source and output streams; each description is the MIME string sent and
    /// received in Content-Type headers (Utilities.ToString / ToEnum use it).
    /// </summary>
    public enum ContentType
    {
        Unknown,
        [Description("audio/mpeg")]
        AudioMpeg,
        [Description("audio/mp3s")]
        AudioMP3s,
        [Description("audio/aac")]
        AudioAAC,
        [Description("audio/aacp")]
        AudioAACP,
        [Description("application/flv")]
        ApplicationFLV,
        [Description("application/x-mms-framed")]
        ApplicationMMS,
        [Description("application/x-fcs")]
        ApplicationFCS
    }
}
