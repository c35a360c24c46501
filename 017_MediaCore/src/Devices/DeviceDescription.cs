using System.Runtime.InteropServices.ComTypes;

namespace MediaCore.Devices
{
    /// <summary>A device found by enumeration: its moniker, Id and display name.</summary>
    public class DeviceDescription
    {
        public IMoniker Moniker { get; set; }

        public string Id { get; set; }

        public string Description { get; set; }
    }
}
