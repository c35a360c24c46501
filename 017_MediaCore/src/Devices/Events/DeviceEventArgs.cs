/*
 * Carries the device involved in a device event to its handlers.
 */
using System;

namespace MediaCore.Devices.Events
{
  public class DeviceEventArgs<T> : EventArgs where T : IDevice
  {
    public DeviceEventArgs(T device)
    {
      Device = device;
    }

    public T Device { get; set; }
  }
}
