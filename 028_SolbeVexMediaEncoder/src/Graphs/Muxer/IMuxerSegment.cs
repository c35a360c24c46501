/*
 * Muxer graph segment with input and output filters and an output format. It accepts metadata,
 * connects the encoder tracks, and is told the start and end times of detected tones.
 */
using System;
using System.Collections.Generic;
using DirectShowLib;
using SolbeVex.MediaEncoder.Config.Provisioning;
using SolbeVex.MediaEncoder.Graphs.EncoderTrack;

namespace SolbeVex.MediaEncoder.Graphs.Muxer
{
    public interface IMuxerSegment : IGraphSegment
    {
        IBaseFilter InputFilter { get; }
        IBaseFilter OutputFilter { get; }
        string Format { get; set; }
        
        void AddMetaData(string key, object value);
        void ConnectTracks(List<IEncoderTrack<TrackConfig>> tracks);
        
        void OnToneDetected(TimeSpan start, TimeSpan end);
    }
}
