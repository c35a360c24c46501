using SolbeVex.Common.Observer;
using System;
using System.Net;

namespace SolbeVex.MediaProxy.UI.Models
{
    public class MediaSource : PropertyChangedNotifier
    {
        /// <summary>
        /// Read totals are long, so large byte counts do not overflow an int.
        /// </summary>
        private long bytesRead;
        private bool connected;
        private string contentType;
        private string encoderVersion;
        private long packetsRead;
        private string serverType;
        /// <summary>
        /// The non-null initial value lets the setter call Equals on the field before any endpoint
        /// has been assigned.
        /// </summary>
        private IPEndPoint serverEndPoint = new IPEndPoint(0, 0);
        private DateTime timeStarted;

        public string ServerType
        {
            get => serverType;
            set
            {
                if (serverType == value)
                {
                    return;
                }

                serverType = value;
                RaisePropertyChanged(nameof(ServerType));
            }
        }

        public IPEndPoint ServerEndPoint
        {
            // Returns a new IPEndPoint with the same address and port, so a caller that changes
            // Port on the result leaves the stored endpoint untouched.
            get => new IPEndPoint(serverEndPoint.Address, serverEndPoint.Port);
            set
            {
                // IPEndPoint.Equals compares address and port, so an equal but distinct instance
                // is ignored. A null value is not equal and falls through to the throw below.
                if (serverEndPoint.Equals(value))
                {
                    return;
                }

                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }

                // Stores the caller's instance itself, not a copy.
                serverEndPoint = value;
                RaisePropertyChanged(nameof(ServerEndPoint));
            }
        }

        public string ContentType
        {
            get => contentType;
            set
            {
                if (contentType == value)
                {
                    return;
                }

                contentType = value;
                RaisePropertyChanged(nameof(ContentType));
            }
        }

        public bool Connected
        {
            get => connected;

            set
            {
                if (connected == value)
                {
                    return;
                }

                connected = value;
                RaisePropertyChanged(nameof(Connected));
            }
        }

        public string EncoderVersion
        {
            get => encoderVersion;
            set
            {
                if (encoderVersion == value)
                {
                    return;
                }

                encoderVersion = value;
                RaisePropertyChanged(nameof(EncoderVersion));
            }
        }

        public DateTime TimeStarted
        {
            get => timeStarted;
            set
            {
                if (timeStarted == value)
                {
                    return;
                }

                timeStarted = value;
                RaisePropertyChanged(nameof(TimeStarted));
            }
        }

        public long BytesRead
        {
            get => bytesRead;

            set
            {
                if (bytesRead == value)
                {
                    return;
                }

                bytesRead = value;
                RaisePropertyChanged(nameof(BytesRead));
            }
        }

        public long PacketsRead
        {
            get => packetsRead;

            set
            {
                if (packetsRead == value)
                {
                    return;
                }

                packetsRead = value;
                RaisePropertyChanged(nameof(PacketsRead));
            }
        }
    }
}
