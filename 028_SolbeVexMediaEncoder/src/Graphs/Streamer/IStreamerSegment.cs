/*
 * Streamer graph segment fed through InputFilter and configured by StreamConfig and a buffer size.
 * It reports connection status and streaming state, and raises events when these change or a
 * restart is required.
 */
using System;
using DirectShowLib;
using MediaCommon.Streamer;
using SolbeVex.Common.Logging.Logger;
using SolbeVex.MediaEncoder.Config;

namespace SolbeVex.MediaEncoder.Graphs.Streamer
{
    public interface IStreamerSegment : IGraphSegment
    {
        event EventHandler ConnectionStatusChanged;
        event EventHandler IsStreamingChanged;
        event EventHandler RestartRequired;

        ILogger Logger { get; set; }
        ConnectionStatus ConnectionStatus { get; }
        bool IsStreaming { get; }
        StreamConfig Config { get; set; }
        IBaseFilter InputFilter { get; set; }
        uint BufferSize { get; set; }
    }
}
