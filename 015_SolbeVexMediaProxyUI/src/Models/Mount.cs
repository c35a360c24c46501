/*
 * Represents one named mount point of a station and groups its status with the source, multiplexer
 * and router statistics. The owning station and the name are fixed at construction, and the three
 * statistic objects are created once. Bindings to them therefore stay valid while
 * WcfToModelAdapter updates their properties in place.
 */
using SolbeVex.Common.Observer;
using System;

namespace SolbeVex.MediaProxy.UI.Models
{
    public class Mount : PropertyChangedNotifier
    {
        private readonly string mountName;
        private readonly Station station;
        private bool online;
        private string status;
        private DateTime updateTime;

        /// <summary>
        /// Throws for a null station, or for a null or empty name, since the name is what Station
        /// and the adapter match mounts by.
        /// </summary>
        public Mount(Station station, string mountName)
        {
            if (station == null)
                throw new ArgumentNullException(nameof(station));

            if (string.IsNullOrEmpty(mountName))
                throw new ArgumentException("mountName is null or empty.");

            this.station = station;
            this.mountName = mountName;

            MediaSource = new MediaSource();
            MediaMultiplexer = new MediaMultiplexer();
            MediaRouter = new MediaRouter();
        }

        public Station Station => station;

        public string MountName => mountName;

        public string Status
        {
            get => status;
            set
            {
                if (status == value)
                {
                    return;
                }

                status = value;
                RaisePropertyChanged(nameof(Status));
            }
        }

        /// <summary>
        /// Private setters keep each child object for the mount's lifetime; only its properties
        /// change.
        /// </summary>
        public MediaSource MediaSource { get; private set; }
        public MediaMultiplexer MediaMultiplexer { get; private set; }
        public MediaRouter MediaRouter { get; private set; }

        public bool Online
        {
            get => online;

            set
            {
                if (online == value)
                {
                    return;
                }

                online = value;
                RaisePropertyChanged(nameof(Online));
            }
        }

        public DateTime UpdateTime
        {
            get => updateTime;

            set
            {
                if (updateTime == value)
                {
                    return;
                }

                updateTime = value;
                RaisePropertyChanged(nameof(UpdateTime));
            }
        }
    }
    /// <summary>
    /// Signature of Station's MountAdded and MountRemoved events.
    /// </summary>
    public delegate void MountEventHandler(object sender, Mount mount);
}
