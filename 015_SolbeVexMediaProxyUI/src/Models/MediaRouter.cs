/*
 * Holds one mount's router-side connection and traffic statistics for data binding. All eight
 * properties follow one pattern: the setter returns early when the new value equals the stored
 * one, and otherwise stores it and raises PropertyChanged with the property's name. This lets
 * WcfToModelAdapter copy every value on each update while bound views see only real changes.
 */
using SolbeVex.Common.Observer;
using System;

namespace SolbeVex.MediaProxy.UI.Models
{
    public class MediaRouter : PropertyChangedNotifier
    {
        private int bufferPacketCount;
        /// <summary>
        /// Byte and packet totals are long, so counts past int's limit of about 2.1 billion still
        /// fit.
        /// </summary>
        private long bytesSent;
        private bool connected;
        private DateTime connectionTime;
        private int heartBeat;
        private long packetsSent;
        private string serverAddress;
        private string serverType;

        /// <summary>
        /// Toggling false then true raises two notifications, while repeating the same value raises
        /// none.
        /// </summary>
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

        public string ServerAddress
        {
            get => serverAddress;
            set
            {
                if (serverAddress == value)
                {
                    return;
                }

                serverAddress = value;
                RaisePropertyChanged(nameof(ServerAddress));
            }
        }

        /// <summary>
        /// Each update replaces the value; the setter does not accumulate it.
        /// </summary>
        public int HeartBeat
        {
            get => heartBeat;
            set
            {
                if (heartBeat == value)
                {
                    return;
                }

                heartBeat = value;
                RaisePropertyChanged(nameof(HeartBeat));
            }
        }
        /// <summary>
        /// Compared by ticks, so a connection time that is re-sent unchanged raises no
        /// notification.
        /// </summary>
        public DateTime ConnectionTime
        {
            get => connectionTime;
            set
            {
                if (connectionTime == value)
                {
                    return;
                }

                connectionTime = value;
                RaisePropertyChanged(nameof(ConnectionTime));
            }
        }

        /// <summary>
        /// Taken as given with no range check, so any int, including a negative one, is stored as
        /// is.
        /// </summary>
        public int BufferPacketCount
        {
            get => bufferPacketCount;
            set
            {
                if (bufferPacketCount == value)
                {
                    return;
                }

                bufferPacketCount = value;
                RaisePropertyChanged(nameof(BufferPacketCount));
            }
        }

        public long BytesSent
        {
            get => bytesSent;

            set
            {
                if (bytesSent == value)
                {
                    return;
                }

                bytesSent = value;
                RaisePropertyChanged(nameof(BytesSent));
            }
        }

        public long PacketsSent
        {
            get => packetsSent;

            set
            {
                if (packetsSent == value)
                {
                    return;
                }

                packetsSent = value;
                RaisePropertyChanged(nameof(PacketsSent));
            }
        }
    }
}
