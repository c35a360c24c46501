/*
 * One encoder track as a graph segment; T is covariant, so tracks can be passed as
 * IEncoderTrack<TrackConfig>.
 */
using DirectShowLib;
using SolbeVex.MediaEncoder.Config.Provisioning;

namespace SolbeVex.MediaEncoder.Graphs.EncoderTrack
{
    public interface IEncoderTrack<out T> : IGraphSegment
        where T : TrackConfig
    {
        int TrackNumber { get; set; }
        IBaseFilter SourceFilter { get; set; }
        T Config { get; }
        IBaseFilter OutputFilter { get; }
    }
}
