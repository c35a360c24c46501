using System;
using System.Collections.Generic;
using System.Linq;
using DirectShowLib;
using MediaCommon.Video;
using SolbeVex.Common.Logging;

namespace MediaCore.Devices.Video
{
    /// <summary>
    /// Lists the video capture devices, known by their moniker's display name.
    /// </summary>
    public class VideoCaptureDeviceManager : DirectShowDeviceManager<IVideoCaptureDevice>
    {
        public IDeviceConfigProvider<VideoFormat> Config { get; set; }

        public VideoCaptureDeviceManager()
        {
            // Handed to each device as it is created, so a replacement reaches only devices added
            // afterwards.
            Config = new NullConfigProvider<VideoFormat>();
        }

        protected override void UpdateDeviceList()
        {
            // Initialize calls this without holding the lock, so it takes it itself.
            using (timeoutLock.Lock())
            {
                // Starts with every known device; each one still found is crossed off, and the
                // rest are removed.
                var removedDevices = new List<IVideoCaptureDevice>(devices);

                foreach (var device in DsDevice.GetDevicesOfCat(FilterCategory.VideoInputDevice))
                {
                    string id;
                    // The moniker's display name is the id, so devices with the same friendly name
                    // stay apart.
                    device.Mon.GetDisplayName(null, null, out id);

                    var currentDevice = devices.FirstOrDefault(d => d.Id == id);
                    if (currentDevice != null)
                    {
                        removedDevices.Remove(currentDevice);
                        continue;
                    }

                    // A device that fails to build is logged and skipped; it is not listed, so the
                    // next update tries again.
                    try
                    {
                        OnDeviceAdded(new VideoCaptureDevice(Logger.GetLogger("VideoCaptureDevice"), device.Mon, device.Name, id, Config));
                    }
                    catch (Exception ex)
                    {
                        Logger.LogMessage(string.Format("Error creating VideoCaptureDevice '{0}', Id = '{1}'", device.Name, id), LogMessageType.Error, ex);
                    }
                }

                // Removals come after all additions.
                removedDevices.ForEach(OnDeviceRemoved);
            }
        }
    }
}
