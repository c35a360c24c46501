/*
 * Base for audio and video track mediators, which keep a TrackViewModel in step with a
 * TrackModelUi and hold at most one capture device attachment. Initialize calls Update with the
 * current Model. Each Update copies the track number and no-device flag. When the model has no
 * device, the view model gets "N/A" placeholders and the device is detached. Otherwise the model's
 * fields are copied, the device is detached if its id changed, and the new id is attached. The
 * attached flag is changed under a double-checked lock on syncRoot. Subclasses supply AttachDevice
 * and DetachDevice, and Dispose(true) detaches.
 */
using System;
using SolbeVex.Common.Initialization;
using SolbeVex.Common.Logging;
using SolbeVex.MediaEncoder.UI.ViewModels;
using SolbeVex.MediaEncoder.UI.ViewModels.Tracks;
using MediaUI.Mediators;
using MediaUI.ViewModels;
using MediaUI.Wcf;
using SolbeVex.Common.Observer;
using SolbeVex.Common.UI.ApplicationControl;
using ILogger = SolbeVex.Common.Logging.Logger.ILogger;

namespace SolbeVex.MediaEncoder.UI.Mediators
{
    public abstract class TrackMediator : BaseMediator, IDisposable
    {
        private readonly object syncRoot = new object();
        /// <summary>
        /// Set only from AttachDevice's return value and cleared only after DetachDevice; while
        /// true, TryAttachDevice does nothing.
        /// </summary>
        private bool attached;
        private bool disposed;

        public abstract bool IsAudio { get; }

        protected abstract string NoDeviceMessage { get; }

        /// <summary>
        /// Each time a non-null logger is assigned, it is tagged with the current TrackId. If Model
        /// is not yet set, the tag is -1 and is not refreshed when Model is assigned later.
        /// </summary>
        public override ILogger Logger
        {
            get { return base.Logger; }
            set
            {
                base.Logger = value;
                if (value == null)
                {
                    return;
                }

                base.Logger.Context["Track"] = TrackId;
            }
        }

        public int TrackId
        {
            get
            {
                // -1 marks a mediator that has no model yet.
                return Model != null 
                     ? Model.TrackNumber 
                     : -1;
            }
        }

        [RequiredProperty]
        public TrackViewModel ViewModel { get; set; }

        [RequiredProperty] 
        public IDeviceMediators DeviceMediators { get; set; }

        [RequiredProperty]
        public TrackModelUi Model { get; set; }

        #region Initialization and destruction

        #region Abstract methods

        protected abstract void DetachDevice();

        protected abstract bool AttachDevice(string deviceId);

        #endregion

        public override void Initialize()
        {
            base.Initialize();
            // Model must already be set; the first Update compares Model with itself, so its
            // device ids match and no detach happens before the first attach.
            Update(Model);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

        public void Update(TrackModelUi trackModel)
        {
            ViewModel.TrackId = trackModel.TrackNumber;
            ViewModel.NoDevice = trackModel.NoDevice;

            if (trackModel.NoDevice)
            {
                SetNoDeviceViewModel();
            }
            else
            {
                UpdateViewModel(trackModel);
            }
            // Model is replaced last, so UpdateViewModel and the detach log message still see the
            // previous model during this call.
            Model = trackModel;
        }

        private void SetNoDeviceViewModel()
        {
            ViewModel.DeviceId = "N/A";
            ViewModel.MediaFormat = "N/A";
            ViewModel.EncoderStatus = TrackStatusUi.Error;
            ViewModel.Codec = "N/A";
            ViewModel.DeviceName = NoDeviceMessage;
            // Gives a Bitrate of "0 Kbps".
            ViewModel.ConfigureBitrate(0);
            ViewModel.MediaFormat = "N/A";
            // A track that loses its device stops receiving samples because its attachment is
            // released here.
            TryDetachDevice();
        }

        private void UpdateViewModel(TrackModelUi trackModel)
        {
            ViewModel.EncoderStatus = trackModel.Status;
            ViewModel.Codec = trackModel.Codec;
            ViewModel.DeviceName = trackModel.DeviceName;

            // Example: the old model has "mic1" and the new one has "mic2". The old attachment is
            // released here, and the attach call below connects "mic2". With the same id the track
            // stays attached, and TryAttachDevice returns at once.
            if (Model.DeviceId != trackModel.DeviceId)
            {
                TryDetachDevice();
            }

            ViewModel.DeviceId = trackModel.DeviceId;
            ViewModel.ConfigureBitrate(trackModel.Bitrate);
            ViewModel.MediaFormat = trackModel.ToString();

            TryAttachDevice(trackModel.DeviceId);
        }

        private void TryAttachDevice(string deviceId)
        {
            // Unlocked fast path; the flag is checked again inside the lock so that two threads
            // cannot both attach.
            if (attached)
            {
                return;
            }
            // Double block-check synchronization:
            lock (syncRoot)
            {
                if (attached)
                {
                    return;
                }
                Logger.LogMessage("Attaching device '{0}'", deviceId);
                // A failed attach leaves attached false, so a later Update retries.
                attached = AttachDevice(deviceId);
            }
        }

        private string GetModelDeviceId()
        {
            // Used only for logging, and it tolerates a mediator whose Model is still null.
            return Model == null ? null : Model.DeviceId;
        }

        private void TryDetachDevice()
        {
            if (!attached)
            {
                return;
            }
            // Double block-check synchronization:
            lock (syncRoot)
            {
                if (!attached)
                {
                    return;
                }
                Logger.LogMessage("Detaching device '{0}'", GetModelDeviceId());
                // The flag is cleared only after DetachDevice returns; if DetachDevice throws, the
                // track still counts as attached.
                DetachDevice();
                attached = false;
            }
        }

        // Standard implementation of the dispose pattern
        #region Dispose pattern

        protected virtual void Dispose(bool disposing)
        {
            // The flag is set before the disposing check, so a later Dispose(true) after the
            // finalizer path does nothing.
            if (disposed)
            {
                return;
            }
            disposed = true;
            // On the finalizer path the device is not touched; only an explicit Dispose detaches
            // it.
            if (!disposing)
            {
                return;
            }
            TryDetachDevice();
        }

        ~TrackMediator()
        {
            // Runs only if Dispose was never called, because Dispose() suppresses finalization.
            Dispose(false);
        }

        #endregion
    }
}
