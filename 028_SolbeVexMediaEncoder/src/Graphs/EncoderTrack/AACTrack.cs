/*
 * Builds the AAC audio encoder for one track. AudioTrackBase.Initialize calls InitializeEncoder
 * first; that method creates the encoder filter, adds it to the graph and configures it from the
 * track's AudioTrackConfig. Only afterwards does the base class render SourceFilter into
 * encoderFilter and publish it as OutputFilter. The codec name picks the encoder mode from one of
 * six fixed keys.
 */
namespace SolbeVex.MediaEncoder.Graphs.EncoderTrack
{
    using System.Collections.Generic;
    using DirectShowLib;
    using global::MediaCore.Filters.Custom;
    using SolbeVex.MediaEncoder.Config.Provisioning;

    /// <summary>
    /// Track that encodes using the AAC format. In here we encapsulate an AAC encoder.
    /// </summary>
    public class AACTrack : AudioTrackBase
    {
        /// <summary>
        /// The AAC mode dictionary.
        /// </summary>
        private readonly Dictionary<string, AacMode> AAC_MODE = new Dictionary<string, AacMode>
                                                                {
                                                                    {
                                                                        "AAC-MPS-SXPRO", AacMode.AAC_MPS_SXPRO
                                                                        },
                                                                    {
                                                                        "AAC-MPS-SBR", AacMode.AAC_MPS_SBR
                                                                        },
                                                                    {
                                                                        "AAC-MPS", AacMode.AAC_MPS
                                                                        },
                                                                    {
                                                                        "HEAACV2", AacMode.HE_AAC_V2
                                                                        },
                                                                    {
                                                                        "HEAACV1", AacMode.HE_AAC_V1
                                                                        },
                                                                    {
                                                                        "AACLC", AacMode.AAC_LC
                                                                        }
                                                                    };

        /// <summary>
        /// Initializes the encoder.
        /// </summary>
        protected override void InitializeEncoder()
        {
            // Create encoder filter
            encoderFilter = (IBaseFilter)new AacEncoderFilter();
            // AddFilter throws a DirectShowException if the HRESULT fails. The filter has to be in
            // the graph before AudioTrackBase.Initialize renders the source stream into it.
            AddFilter(encoderFilter, "Audio Encoder");
            // This is the same filter object, used through its encoder interface; no second filter
            // is created.
            var aacEncoder = (IAacEncoder)encoderFilter;
            // Apply configuration
            var aacConfig = new AacEncoderConfig
                            {
                                BitRate = Config.Bitrate,
                                Channels = Config.Channels,
                                SampleRate = Config.Sampling,
                                Mode = AAC_MODE[Config.Codec],
                                Voice = false
                            };

            // The Mode lookup uses the dictionary indexer with the default case-sensitive
            // comparer. For example, "HEAACV2" gives HE_AAC_V2, but "aaclc" or any other unlisted
            // codec string throws KeyNotFoundException before SetConfig is reached, so the track
            // is never connected.
            aacEncoder.SetConfig(aacConfig);
        }
    }
}
