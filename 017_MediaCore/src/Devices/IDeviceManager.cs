/*
 * Contract for a device manager: initialization, an assignable logger, lookup by id or default,
 * the full list, and events raised as devices appear or disappear.
 */
using System;
using System.Collections.Generic;
using MediaCore.Devices.Events;

namespace MediaCore.Devices
{
    public interface IDeviceManager<T> : IDisposable where T : IDevice
    {
        void Initialize();
        SolbeVex.Common.Logging.Logger.ILogger Logger { get; set; }
        IList<T> GetDeviceList();
        T GetDevice(string id);
        T GetDefaultDevice();
        event EventHandler<DeviceEventArgs<T>> DeviceAdded;
        event EventHandler<DeviceEventArgs<T>> DeviceRemoved;
    }
}
