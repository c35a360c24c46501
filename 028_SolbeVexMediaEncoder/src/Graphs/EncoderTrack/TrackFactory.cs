using DirectShowLib;
using SolbeVex.MediaEncoder.Config.Provisioning;

namespace SolbeVex.MediaEncoder.Graphs.EncoderTrack
{
    /// <summary>
    /// Objective : Factory pattern to create a codec track compatible with
    ///             the provisioning configuration
	/// Responsibility : Create the code track for encoding
    /// </summary>
    public class TrackFactory
    {
        #region Public Properties

        /// <summary>
        ///   Gets or sets the audio sources.
        /// </summary>
        /// <value>The audio source.</value>
        public IBaseFilter AudioSource { get; set; }

        /// <summary>
        ///   Gets or sets the video sources.
        /// </summary>
        /// <value>The video source.</value>
        public IBaseFilter VideoSource { get; set; }

        /// <summary>
        ///   Gets or sets the graph builder.
        /// </summary>
        /// <value>The graph builder.</value>
        public IGraphBuilder GraphBuilder { get; set; }

        /// <summary>
        /// Gets or sets the capture graph builder.
        /// </summary>
        /// <value>The capture graph builder.</value>
        public ICaptureGraphBuilder2 CaptureGraphBuilder { get; set; }

        #endregion

        #region Public Functions

        /// <summary>
        /// Method to create a new track instance
        /// </summary>
        /// <param name="config">Connection configuration</param>
        /// <returns>Istance of the track. Null if the codec is not supported</returns>
        public IEncoderTrack<TrackConfig> CreateTrack(TrackConfig config)
        {
            // The switch leaves track null when the config is neither an audio nor a video type,
            // and the check after the switch turns that into a null return.
            IEncoderTrack<TrackConfig> track = null;
            switch (config)
            {
                case AudioTrackConfig _:
                    // A missing device is an error, while an unknown codec only yields null, so
                    // callers must handle both outcomes.
                    if (AudioSource == null)
                    {
                        throw new MissingDeviceException("AudioDevice", config.TrackNumber);
                    }
                    var audioConfig = config as AudioTrackConfig;
                    // Codec names are compared case-sensitively, so "mp3" falls to the default
                    // branch and yields null.
                    switch (audioConfig.Codec)
                    {
                        case "MP3":
                            track = new MP3Track { Config = audioConfig };
                            break;
                        // All six AAC variants build the same AACTrack, and the codec string
                        // travels on in the config.
                        case "AAC-MPS-SXPRO":
                            track = new AACTrack { Config = audioConfig };
                            break;
                        case "AAC-MPS-SBR":
                            track = new AACTrack { Config = audioConfig };
                            break;
                        case "AAC-MPS":
                            track = new AACTrack { Config = audioConfig };
                            break;
                        case "HEAACV2":
                            track = new AACTrack { Config = audioConfig };
                            break;
                        case "HEAACV1":
                            track = new AACTrack { Config = audioConfig };
                            break;
                        case "AACLC":
                            track = new AACTrack { Config = audioConfig };
                            break;
                        default:
                            // Codec not found
                            return null;
                    }

                    // The source filter is set only after a codec matched, because on the default
                    // branch track is still null.
                    track.SourceFilter = AudioSource;
                    break;
                case VideoTrackConfig _:
                    if (VideoSource == null)
                    {
                        throw new MissingDeviceException("VideoDevice", config.TrackNumber);
                    }
                    var videoTrackConfig = config as VideoTrackConfig;

                    // Both VP6 names build VP6Track, which later reads Config.Codec to pick its
                    // profile.
                    switch (videoTrackConfig.Codec)
                    {
                        case "VP6S":
                            track = new VP6Track { Config = videoTrackConfig };
                            break;
                        case "VP6E":
                            track = new VP6Track { Config = videoTrackConfig };
                            break;
                        case "H264MAIN":
                            track = new H264Track { Config = videoTrackConfig };
                            break;
                        case "H264BASE":
                           track = new H264Track { Config = videoTrackConfig };
                           break;
                        default:
                            return null;
                    }

                    track.SourceFilter = VideoSource;
                    break;
            }

            // Reached when the config is neither audio nor video, since no case of the outer
            // switch assigned a track.
            if (track == null)
            {
                return null;
            }

            // Every track shares the factory's graph builders, so the properties must be set
            // before CreateTrack is called.
            track.TrackNumber = config.TrackNumber;
            track.GraphBuilder = GraphBuilder;
            track.CaptureGraphBuilder = CaptureGraphBuilder;

            return track;
        }

        #endregion
    }
}
