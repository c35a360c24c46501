using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MediaCore.Devices.Events;
using SolbeVex.Common.Logging;
using SolbeVex.Common.Logging.Logger;
using SolbeVex.Common.Threading;

namespace MediaCore.Devices
{
    /// <summary>
    /// Keeps the list of a kind of DirectShow device. Initialize enumerates the devices, then the
    /// enumeration is repeated every UpdateInterval (30 s unless set before Initialize), so devices
    /// plugged in or out are reported through DeviceAdded and DeviceRemoved. The first device
    /// listed is the default one.
    /// </summary>
    public abstract class DirectShowDeviceManager<T> : IDeviceManager<T> where T : class, IDevice
    {
        /// <summary>
        /// Guarded by timeoutLock; subclasses must hold it when touching the list.
        /// </summary>
        protected readonly List<T> devices = new List<T>();
        protected readonly TimeoutLock timeoutLock = new TimeoutLock();
        private readonly Timer updateTimer;
        private bool disposed;

        protected DirectShowDeviceManager()
        {
            Logger = new NullLogger();
            UpdateInterval = TimeSpan.FromSeconds(30);
            // Created without a due time, so it does not fire until Initialize sets the interval.
            updateTimer = new Timer(o => Update());
        }

        public ILogger Logger { get; set; }

        /// <summary>
        /// Read only by Initialize; changing it later has no effect.
        /// </summary>
        public TimeSpan UpdateInterval { get; set; }

        public event EventHandler<DeviceEventArgs<T>> DeviceAdded = delegate { };

        public event EventHandler<DeviceEventArgs<T>> DeviceRemoved = delegate { };

        public void Initialize()
        {
            // The first enumeration runs on the caller's thread, so devices already present are
            // listed before Initialize returns, and its errors reach the caller instead of the
            // log.
            UpdateDeviceList();
            updateTimer.Change(UpdateInterval, UpdateInterval);
        }

        public IList<T> GetDeviceList()
        {
            using (timeoutLock.Lock())
            {
                // A copy, so callers can enumerate it while the timer updates the list.
                return devices.ToList();
            }
        }

        public T GetDevice(string id)
        {
            using (timeoutLock.Lock())
            {
                // Null when no device has that id.
                return devices.FirstOrDefault(d => d.Id == id);
            }
        }

        public T GetDefaultDevice()
        {
            using (timeoutLock.Lock())
            {
                return devices.FirstOrDefault();
            }
        }

        public void Dispose()
        {
            // The timer is stopped first; a callback already running finds disposed set under the
            // lock and adds nothing.
            updateTimer.Change(Timeout.Infinite, Timeout.Infinite);
            updateTimer.Dispose();
            using (timeoutLock.Lock())
            {
                disposed = true;
                // Devices are disposed here without DeviceRemoved being raised.
                devices.OfType<IDisposable>().ToList().ForEach(d => d.Dispose());
                devices.Clear();
            }
        }

        /// <summary>Enumerates the devices and reports the new and the missing ones.</summary>
        protected abstract void UpdateDeviceList();

        /// <summary>
        /// Called with timeoutLock held. A capture device is initialised before it is listed; if
        /// that throws, it is neither listed nor announced.
        /// </summary>
        protected void OnDeviceAdded(T device)
        {
            var captureDevice = device as ICaptureDevice;
            if (captureDevice != null)
            {
                captureDevice.Initialize();
            }

            devices.Add(device);
            Logger.LogMessage("Device added: " + device.Name + " [" + device.Id + "]");
            DeviceAdded(this, new DeviceEventArgs<T>(device));
        }

        /// <summary>The device is disposed once its removal has been reported.</summary>
        protected void OnDeviceRemoved(T device)
        {
            devices.Remove(device);
            Logger.LogMessage("Device removed: " + device.Name + " [" + device.Id + "]");
            DeviceRemoved(this, new DeviceEventArgs<T>(device));
            var disposable = device as IDisposable;
            if (disposable != null)
            {
                disposable.Dispose();
            }
        }

        /// <summary>
        /// Runs on a timer thread: errors are logged, since an unhandled one there would end the
        /// process.
        /// </summary>
        private void Update()
        {
            try
            {
                using (timeoutLock.Lock())
                {
                    if (disposed)
                    {
                        return;
                    }

                    UpdateDeviceList();
                }
            }
            catch (Exception ex)
            {
                Logger.LogMessage("Error updating the device list", LogMessageType.Error, ex);
            }
        }
    }
}
