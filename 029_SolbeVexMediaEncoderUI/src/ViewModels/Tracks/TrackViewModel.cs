/*
 * Base view model for a track. It holds the id, codec, device name, bitrate text, media format,
 * encoder status and no-device flag that a track mediator fills in. Most setters raise
 * PropertyChanged only when the value actually changes. Setting EncoderStatus also derives the
 * status colour and the Status text, so both stay in step with it. Setting NoDevice raises no
 * notification itself; it calls UpdateNoDevice so subclasses can change their own visibility. The
 * bitrate text is produced only through ConfigureBitrate.
 */
using System.Windows.Media;
using SolbeVex.Common.Observer;

namespace SolbeVex.MediaEncoder.UI.ViewModels.Tracks
{
    public abstract class TrackViewModel : PropertyChangedNotifier
    {
        private int trackId;
        private string codec;
        private string deviceName;
        private string bitrate;
        private TrackStatusUi encoderStatus;
        /// <summary>
        /// Starts as the text of TrackStatusUi.None, and the brush starts red, until EncoderStatus
        /// is first set to a different value.
        /// </summary>
        private string status = TrackStatusUi.None.ToString();
        private string mediaFormat;
        private bool noDevice;
        private Brush statusBrush = Brushes.Red;

        protected TrackViewModel()
        {
        }
        #region Properties

        /// <summary>
        /// Called only when NoDevice actually changes value, so subclass visibility keeps its
        /// initial value until the first change.
        /// </summary>
        protected abstract void UpdateNoDevice();

        public bool NoDevice
        {
            get
            {
                return noDevice;
            }

            set
            {
                if (noDevice == value)
                {
                    return;
                }

                noDevice = value;
                UpdateNoDevice();
            }
        }

        /// <summary>
        /// A plain property that raises no change notification.
        /// </summary>
        public string DeviceId { get; set; }

        public string MediaFormat
        {
            get
            {
                return mediaFormat;
            }
            set
            {
                if (mediaFormat == value)
                {
                    return;
                }
                mediaFormat = value;
                RaisePropertyChanged("MediaFormat");
            }
        }

        public Brush StatusBrush
        {
            get
            {
                return statusBrush;
            }
            private set
            {
                if (statusBrush == value)
                {
                    return;
                }

                statusBrush = value;
                RaisePropertyChanged("StatusBrush");
            }
        }

        public int TrackId
        {
            get
            {
                return trackId;
            }
            set
            {
                if (trackId == value)
                {
                    return;
                }

                trackId = value;
                RaisePropertyChanged("TrackId");
            }
        }

        public string Codec
        {
            get
            {
                return codec;
            }
            set
            {
                if (codec == value)
                {
                    return;
                }

                codec = value;
                RaisePropertyChanged("Codec");
            }
        }

        public string DeviceName 
        {
            get
            {
                return deviceName;
            }
            set
            {
                if (deviceName == value)
                {
                    return;
                }

                deviceName = value;
                RaisePropertyChanged("DeviceName");
            }
        }

        public string Bitrate
        {
            get
            {
                return bitrate;
            }
            private set
            {
                if (bitrate == value)
                {
                    return;
                }

                bitrate = value;
                RaisePropertyChanged("Bitrate");
            }
        }

        public string Status
        {
            get
            {
                return status;
            }
            private set
            {
                if (status == value)
                {
                    return;
                }

                status = value;
                RaisePropertyChanged("Status");
            }
        }

        public TrackStatusUi EncoderStatus
        {
            get
            {
                return encoderStatus;
            }
            set
            {
                if (encoderStatus == value)
                {
                    return;
                }
                encoderStatus = value;
                RaisePropertyChanged("EncoderStatus");
                // Streaming takes precedence over Encoding. A value with the Streaming bit is
                // green even if Encoding is also set, a value with only Encoding is yellow, and
                // anything else is red.
                StatusBrush = (value & TrackStatusUi.Streaming) != 0 ? Brushes.Green :
                              (value & TrackStatusUi.Encoding) != 0 ? Brushes.Yellow :
                              Brushes.Red;
                // The text comes from the enum's ToString, and Status has no public setter.
                Status = value.ToString();
            }
        }

        #endregion

        #region Methods

        public void ConfigureBitrate(int rate)
        {
            // Integer division truncates. For example, 128000 gives "128 Kbps", 999 gives "0 Kbps"
            // and 1500 gives "1 Kbps".
            Bitrate = string.Format("{0} Kbps", rate / 1000);
        }

        #endregion
    }
}
