using System.Runtime.InteropServices.ComTypes;
using SolbeVex.Common.Logging.Logger;
using SolbeVex.MediaEncoder.Config;
using SolbeVex.MediaEncoder.Graphs.Streamer;

namespace SolbeVex.MediaEncoder.Graphs.Muxer
{
    using System;
    using System.Collections.Generic;
    using DirectShowLib;
    using global::MediaCore;
    using global::MediaCore.Filters.Custom;
    using global::MediaCore.Multiplexer.Flv;
    using SolbeVex.Common.Collections;
    using SolbeVex.MediaEncoder.Graphs.EncoderTrack;

    /// <summary>
    /// Direct Show FLV multiplexe.
    /// </summary>
    public class FlvMuxer : GraphSegment, IMuxerSegment
    {
        /// <summary>
        /// Meta data.
        /// </summary>
        private Dictionary<string, object> metadata = new Dictionary<string, object>();

        /// <summary>
        /// Muxer.
        /// </summary>
        private DirectShowFlvMux flvMux;

        /// <summary>
        /// The direct show mux filter.
        /// </summary>
        private IBaseFilter muxFilter;

        /// <summary>
        /// Initializes a new instance of the <see cref="FlvMuxer"/> class.
        /// </summary>
        public FlvMuxer()
        {
        }

        /// <summary>
        /// Gets the input filter.
        /// </summary>
        /// <value>The input filter.</value>
        public IBaseFilter InputFilter { get; private set; }

        /// <summary>
        /// Gets the output filter.
        /// </summary>
        /// <value>The output filter.</value>
        public IBaseFilter OutputFilter { get; private set; }

        /// <summary>
        /// Gets or sets the format.
        /// </summary>
        /// <value>The format.</value>
        public string Format { get; set; }

        /// <summary>
        /// Adds the meta data.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="value">The value.</param>
        public void AddMetaData(string key, object value)
        {
            // Throws ArgumentException on a duplicate key. Only entries added before Initialize
            // reach the FLV mux.
            metadata.Add(key, value);
        }

        /// <summary>
        /// Initializes this instance.
        /// </summary>
        public override void Initialize()
        {
            // Add the muxer filter
            muxFilter = (IBaseFilter)new MuxFilter();
            // The mux filter must be in the graph before tracks and the stream filter connect to
            // it.
            AddFilter(muxFilter, "Mux Filter");
            var customMuxFilter = (IMuxFilter)muxFilter;

            // Create muxer with meta data
            flvMux = new DirectShowFlvMux();
            // Metadata is copied once here; later AddMetaData calls are not passed on.
            metadata.ForEach(property => flvMux.AddMetaData(property.Key, property.Value));
            
            // Assign muxer to mux filter
            customMuxFilter.SetMuxer(flvMux);

            // Assign the input and output mux filter
            InputFilter = muxFilter;
            // One filter serves as both input and output, so tracks and the streamer connect to
            // the same mux filter.
            OutputFilter = muxFilter;
        }

        /// <summary>
        /// Connects the tracks.
        /// </summary>
        /// <param name="tracks">The tracks.</param>
        public void ConnectTracks(List<IEncoderTrack<Config.Provisioning.TrackConfig>> tracks)
        {
            // Connect each encoding track to the muxer's input
            for (int i = 0; i < tracks.Count; i++)
            {
                // Stream id i is the track's position in the list and is mapped to its
                // TrackNumber, so list order decides the ids.
                flvMux.SetStreamId(i, tracks[i].TrackNumber);
                // Every track renders into the same mux filter. The connection name uses the
                // config's track number.
                Connect(tracks[i].OutputFilter, "Track " + tracks[i].Config.TrackNumber, InputFilter, "Muxer");
            }
        }

        /// <summary>
        /// Called when tone is detected. A metadata is inserted in the output flv.
        /// </summary>
        /// <param name="start">The start time.</param>
        /// <param name="end">The end time.</param>
        public void OnToneDetected(TimeSpan start, TimeSpan end)
        {
            // Requires Initialize, which creates flvMux.
            flvMux.StreamInaudibleMetadata(start, end);
        }

        /// <summary>
        /// Connects the specified source to the destination.
        /// </summary>
        /// <param name="source">The source.</param>
        /// <param name="sourceName">Name of the source.</param>
        /// <param name="dest">The destination.</param>
        /// <param name="destName">Name of the destination.</param>
        private void Connect(IBaseFilter source, string sourceName, IBaseFilter dest, string destName)
        {
            // Connect our stream filter to the output of the mux
            var hr = CaptureGraphBuilder.RenderStream(null, null, source, null, dest);
            // A failing HRESULT throws with both names, which identifies the connection that
            // failed.
            DirectShowException.ThrowExceptionForHR("Error connecting " + sourceName + " to " + destName, hr);
        }
    }
}
