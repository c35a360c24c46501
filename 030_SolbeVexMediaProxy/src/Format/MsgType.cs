namespace SolbeVex.MediaProxy.Format
{
    /// <summary>
    /// RTMP message types; 1 to 6 are protocol control messages that RtmpProtocol handles itself.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("ReSharper", "InconsistentNaming")]
    public enum MsgType
    {
        rtmpMsgChunkSize = 1,
        rtmpMsgAbort = 2,
        rtmpMsgAcknowledgement = 3,
        rtmpMsgUserControl = 4,
        rtmpMsgWindowAckSize = 5,
        rtmpMsgPeerBandwidth = 6,
        rtmpMsgAudio = 8,
        rtmpMsgVideo = 9,
        rtmpMsgFlexStream = 15,
        rtmpMsgFlexSharedObject = 16,
        rtmpMsgFlexMessage = 17,
        rtmpMsgNotify = 18,
        rtmpMsgSharedObject = 19,
        rtmpMsgInvoke = 20,
        rtmpMsgAggregate = 22
    }
}
