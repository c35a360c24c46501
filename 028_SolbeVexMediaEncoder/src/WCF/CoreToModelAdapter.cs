/*
 * Flattens a core MountPoint into the MountModel sent to WCF clients: mount status fields are
 * copied directly, the stream config supplies server and format details, and each audio or video
 * track config becomes a track model tagged with the mount's capture device. Every call builds a
 * new model, so StationService can make one per mount event or per Mounts read without sharing
 * state between them.
 */
using SolbeVex.MediaEncoder.Config.Provisioning;
using SolbeVex.MediaEncoder.Models;
using SolbeVex.MediaEncoder.Models.Audio;
using SolbeVex.MediaEncoder.Models.Station;
using SolbeVex.MediaEncoder.Models.Video;
using SolbeVex.MediaEncoder.Core;
using SolbeVex.Common;
using System.Collections.Generic;

namespace SolbeVex.MediaEncoder.WCF
{
    /// <summary>
    /// Converter for MediaEncoder.Core -> MediaEncoder.WCF and related
    /// </summary>
    public static class CoreToModelAdapter
    {
        /// <summary>
        /// Mount Core to WCF model
        /// </summary>
        /// <param name="mount"></param>
        /// <returns></returns>
        public static MountModel MountCoreToModel(MountPoint mount)
        {
            var mountModel = new MountModel
                                 {
                                     Name = mount.Name, 
                                     IsStreaming = mount.IsStreaming, 
                                     AudioStatus = mount.AudioStatus, 
                                     ConnectionStatus = mount.ConnectionStatus,
                                     ErrorOccured = mount.ErrorOccured,
                                     Description = mount.Description
                                 };

            // Without a stream config, the host, port and format keep whatever values the model
            // starts with, while the status fields above are still filled.
            var c = mount.StreamConfig;
            if (c != null)
            {
                mountModel.Host = c.ServerHost;
                // The port is stored as text, e.g. 8000 becomes "8000".
                mountModel.Port = c.ServerPort.ToString();
                mountModel.Media.Format = c.Format;
            }

            // Track models are added in the mount's track order; a track that is neither an audio
            // nor a video config is skipped and produces no model.
            foreach (var track in mount.Tracks)
            {
                if (track is AudioTrackConfig)
                {
                    var audioTrack = track as AudioTrackConfig;
                    var audioTrackModel = new AudioTrackModel
                                              {
                                                  TrackNumber = audioTrack.TrackNumber,
                                                  Codec = audioTrack.Codec,
                                                  Bitrate = audioTrack.Bitrate,
                                                  Sampling = audioTrack.Sampling,
                                                  Channels = audioTrack.Channels,
                                              };

                    // The device comes from the mount, not the track, so every audio track of one
                    // mount reports the same device id and name; with no device they keep their
                    // defaults.
                    var audioCaptureDevice = mount.AudioDevice;
                    if (audioCaptureDevice != null)
                    {
                        audioTrackModel.DeviceId = audioCaptureDevice.Id;
                        audioTrackModel.DeviceName = audioCaptureDevice.Name;
                    }

                    AddTrack(mountModel.Media.Tracks, audioTrackModel);
                }
                else if (track is VideoTrackConfig)
                {
                    var videoTrack = track as VideoTrackConfig;
                    var videoTrackModel = new VideoTrackModel
                                              {
                                                  TrackNumber = videoTrack.TrackNumber,
                                                  Codec = videoTrack.Codec,
                                                  Bitrate = videoTrack.Bitrate,
                                                  FrameRate = videoTrack.FrameRate.GetFrameRate(),
                                                  Width = videoTrack.Width,
                                                  Height = videoTrack.Height,
                                                  KeyFrameInterval = videoTrack.KeyFrameInterval
                                              };

                    // As in the audio case, the mount-level video device is copied onto every
                    // video track of the mount.
                    var videoCaptureDevice = mount.VideoDevice;
                    if (videoCaptureDevice != null)
                    {
                        videoTrackModel.DeviceId = videoCaptureDevice.Id;
                        videoTrackModel.DeviceName = videoCaptureDevice.Name;
                    }

                    AddTrack(mountModel.Media.Tracks, videoTrackModel);
                }
            }

            return mountModel;
        }

        /// <summary>
        /// All track models enter the list through here; it adds without any check, so two tracks
        /// with the same number both appear.
        /// </summary>
        private static void AddTrack(List<TrackModel> tracks, TrackModel trackModel)
        {
            tracks.Add(trackModel);
        }
    }
}
