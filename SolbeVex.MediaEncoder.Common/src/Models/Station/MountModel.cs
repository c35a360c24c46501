/*
 * Serializable snapshot of one mount: its name, description, host and port, its media with their
 * tracks, its audio level, and its streaming, error, audio and connection status. The constructor
 * fills Media and AudioLevel with empty models, so a new instance has no null there until a caller
 * replaces them.
 */
using System;
using MediaCommon.Audio;
using MediaCommon.Streamer;
using SolbeVex.MediaEncoder.Models.Audio;

namespace SolbeVex.MediaEncoder.Models.Station
{
    /// <summary>
    /// A mount and its state as the StationService sends it to its clients.
    /// </summary>
    [Serializable]
    public class MountModel
    {
        public MountModel()
        {
            Media = new MediaModel();
            AudioLevel = new AudioLevelModel();
        }

        public string Name { get; set; }

        public string Description { get; set; }

        public string Host { get; set; }

        public string Port { get; set; }

        public MediaModel Media { get; set; }

        public AudioLevelModel AudioLevel { get; set; }

        public bool IsStreaming { get; set; }

        public AudioLevelStatus AudioStatus { get; set; }

        public bool ErrorOccured { get; set; }

        public ConnectionStatus ConnectionStatus { get; set; }
    }
}
