namespace SolbeVex.MediaProxy.Format
{
    /// <summary>
    /// Container a mount multiplexes into, chosen from its provisioned format by
    /// Mpeg.GetContainerType; AAC and ASF are passed through raw.
    /// </summary>
    public enum ContainerType
    {
        Unknown,
        MP3,
        FLV,
        AAC,
        ASF
    }

    /// <summary>
    /// Source a mount accepts; None (a mount never configured) takes Icecast SOURCE connections.
    /// The Media Encoder streams as an Icecast source, so MediaEncoder is the same value.
    /// </summary>
    public enum EncoderType
    {
        None,
        Unknown,
        Icecast,
        SHOUTCast,
        WindowsMediaEncoder,
        RTMP,
        MediaEncoder = Icecast
    }

    /// <summary>
    /// Format of the cue points a mount sends; None keeps the format each cue point arrived in.
    /// </summary>
    public enum CuePointFormatType
    {
        None,
        AlredorCue,
        AndoMedia
    }

    /// <summary>
    /// The int_Type values of STDXML cue points.
    /// </summary>
    public enum CuePointEventType
    {
        NowPlaying,
        Ads,
        NowSpeaking,
        NowPlayingV2
    }

    public enum ProcessingState
    {
        Stopped,
        Starting,
        Started,
        Stopping
    }
}
