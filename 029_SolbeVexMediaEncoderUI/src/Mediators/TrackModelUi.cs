/*
 * Read-only view of one track combined with the mount that carries it, as consumed by track
 * mediators. Track data such as codec, device and bitrate passes straight through. Status is
 * derived entirely from the mount's connection, audio-level, streaming and error state. A new
 * instance is built whenever MountMediator or TrackMediatorFactory hands a track to a mediator, so
 * the values reflect whichever models were current at that moment.
 */
namespace SolbeVex.MediaEncoder.UI.Mediators
{
    #region Namespaces

    using MediaCommon.Audio;
    using MediaCommon.Streamer;

    using SolbeVex.MediaEncoder.Models;
    using SolbeVex.MediaEncoder.Models.Station;
    using SolbeVex.MediaEncoder.UI.ViewModels.Tracks;
    #endregion

    public class TrackModelUi
    {
        #region Fields

        private readonly TrackModel trackModel;
        private readonly MountModel mountModel;
        #endregion

        public TrackModelUi(TrackModel trackModel, MountModel mountModel)
        {
            this.trackModel = trackModel;
            this.mountModel = mountModel;
        }

        #region Properties

        public bool NoDevice
        {
            get
            {
                // Only a null DeviceName counts as no device; an empty string does not.
                return this.DeviceName == null;
            }
        }


        public int TrackNumber
        {
            get
            {
                return this.trackModel.TrackNumber;
            }
        }

        public TrackStatusUi Status
        {
            get
            {
                // Capturing and Encoding are always set. At most one connection flag and at most
                // one audio flag can be set, because each compares a single value against distinct
                // members. Streaming and Error are independent of the others. For example,
                // Connected, OnAir, streaming and no error give 1+2+128+4+2048 = 2183. A
                // connection or audio value not listed here adds nothing.
                return GetStatus(true, TrackStatusUi.Capturing) |
                       GetStatus(true, TrackStatusUi.Encoding) |
                       GetStatus(this.mountModel.ConnectionStatus == ConnectionStatus.Connecting, TrackStatusUi.Connecting) |
                       GetStatus(this.mountModel.ConnectionStatus == ConnectionStatus.Connected, TrackStatusUi.Connected) |
                       GetStatus(this.mountModel.ConnectionStatus == ConnectionStatus.CannotConnect, TrackStatusUi.CannotConnect) |
                       GetStatus(this.mountModel.ConnectionStatus == ConnectionStatus.Disconnecting, TrackStatusUi.Disconnecting) |
                       GetStatus(this.mountModel.ConnectionStatus == ConnectionStatus.Disconnected, TrackStatusUi.Disconnected) |
                       GetStatus(this.mountModel.AudioStatus == AudioLevelStatus.Clipping, TrackStatusUi.Clipping) |
                       GetStatus(this.mountModel.AudioStatus == AudioLevelStatus.DeadAir, TrackStatusUi.DeadAir) |
                       GetStatus(this.mountModel.AudioStatus == AudioLevelStatus.LowLevel, TrackStatusUi.LowLevel) |
                       GetStatus(this.mountModel.AudioStatus == AudioLevelStatus.OnAir, TrackStatusUi.OnAir) |
                       GetStatus(this.mountModel.IsStreaming, TrackStatusUi.Streaming) |
                       GetStatus(this.mountModel.ErrorOccured, TrackStatusUi.Error);
            }
        }

        public string Codec
        {
            get
            {
                return this.trackModel.Codec;
            }
        }

        public string DeviceName
        {
            get
            {
                return this.trackModel.DeviceName;
            }
        }

        public string DeviceId
        {
            get
            {
                return this.trackModel.DeviceId;
            }
        }

        public int Bitrate
        {
            get
            {
                return this.trackModel.Bitrate;
            }
        }

        #endregion
        
        #region Private Methods

        /// <summary>
        /// Returns None (0) when the condition is false, so it leaves the other flags unchanged
        /// when they are combined with OR.
        /// </summary>
        private TrackStatusUi GetStatus(bool condition, TrackStatusUi status)
        {
            if (condition)
            {
                return status;
            }

            return TrackStatusUi.None;
        }
        #endregion

        public override string ToString()
        {
            // Delegates to the track model, so both print the same text.
            return this.trackModel.ToString();
        }
    }
}
