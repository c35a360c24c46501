using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using DirectShowLib;
using MediaCommon.Audio;
using MediaCore;
using MediaCore.Filters.Custom;
using SolbeVex.Common.Logging;

namespace MediaCore.Devices.Audio
{
	public class AudioCaptureDeviceManager : DirectShowDeviceManager<IAudioCaptureDevice>
	{
		private AsioSourceFilter asioDeviceFilter;

		// ReSharper disable InconsistentNaming

		[DllImport("ole32.dll")]
		private static extern int CreateObjrefMoniker([MarshalAs(UnmanagedType.IUnknown)] object punk, out IMoniker ppmk);

		[DllImport("ole32.dll")]
		private static extern int CreateBindCtx(uint reserved, out IBindCtx ppbc);

		[DllImport("DirectShowFilters.dll")]
		private static extern int GetAsioDriverCount();

		// ReSharper restore InconsistentNaming

		public IDeviceConfigProvider<AudioFormat> Config { get; set; }

		public AudioCaptureDeviceManager()
		{
			Config = new NullConfigProvider<AudioFormat>();
		}

		/// <summary>
		/// Devices that already exist are kept by Id, new ones are created, and those no longer
		/// listed are removed, all under the lock.
		/// </summary>
		protected override void UpdateDeviceList()
		{
			Logger.LogMessage("Updating list of audio devices");
			DirectShowFiltersLib.Initialize();

			// Lock during update
			using (timeoutLock.Lock())
			{
				// Remove missing audio capture devices
				var removedDevices = new List<IAudioCaptureDevice>(devices);

				var devDescriptions = GetDevices();

				// Add specific audio devices
				var asioDevDescr = GetAsioDevice();
				if (asioDevDescr != null)
					devDescriptions.Add(asioDevDescr);

				// Add new audio capture devices
				foreach (var deviceDescr in devDescriptions)
				{
					// Check if the device already exists
					var currentDevice = devices.FirstOrDefault(d => d.Id == deviceDescr.Id);
					if (currentDevice != null)
					{
						// The device is already present in our list
						// so we don't need to remove it
						removedDevices.Remove(currentDevice);
					}
					else
					{
						try
						{
							// Create new audio capture instance
							currentDevice = new AudioCaptureDevice(Logger.GetLogger("AudioCaptureDevice"), deviceDescr.Moniker, deviceDescr.Description, deviceDescr.Id, Config);

							// Add new device
							OnDeviceAdded(currentDevice);
						}
						catch (Exception ex)
						{
							// One failing device is logged and skipped so the remaining devices
							// are still listed.
							Logger.LogMessage(string.Format("Error creating AudioCaptureDevice '{0}', Id = '{1}'", deviceDescr.Description, deviceDescr.Id), LogMessageType.Error, ex);
						}
					}
				}

				// Remove old audio capture devices
				removedDevices.ForEach(OnDeviceRemoved);
			}
		}

		private List<DeviceDescription> GetDevices()
		{
			var deviceList = new List<DeviceDescription>();

			// Use DirectSound to identify devices
			var directSoundList = DirectSoundHelper.GetSoundCaptureList();

			var devs = DsDevice.GetDevicesOfCat(FilterCategory.AudioInputDevice);
			IBindCtx bnd = null;
			try
			{
				CreateBindCtx(0, out bnd);
			}
			catch (DllNotFoundException)
			{
				// No ole32 on this system: display names are read without a bind context.
			}

			foreach (var device in devs)
			{
				string id;
				device.Mon.GetDisplayName(bnd, null, out id);

				string description;
				device.Mon.TryGetPropBagValue("FriendlyName", out description);

				int deviceId;
			    // DirectSound entry 0 is skipped, so wave-in id n maps to entry n + 1; the bound
			    // check keeps that index within the list.
			    if (device.Mon.TryGetPropBagValue("WaveInId", out deviceId) && deviceId < directSoundList.Count - 1)
			    {
			        var directSound = directSoundList[deviceId + 1];
			        // Use extended device Id (DirectSound) information
			        id = directSound.DeviceId.ToString();
			        description = directSound.Description;
			    }

			    deviceList.Add(new DeviceDescription
			    {
			        Moniker = device.Mon,
			        Id = id,
			        Description = description
			    });
			}
			return deviceList;
		}

		private DeviceDescription GetAsioDevice()
		{
			try
			{
				// Any failure, including a missing native library, is caught below and yields no
				// ASIO entry.
				if (GetAsioDriverCount() == 0)
					return null;

				// Get CLSID
				var classId = typeof (AsioSourceFilter).GUID;

				// Create IMoniker for device
				if (asioDeviceFilter == null)
					asioDeviceFilter = new AsioSourceFilter();
				IMoniker moniker;
				CreateObjrefMoniker(asioDeviceFilter, out moniker);

				return new DeviceDescription
				{
					Moniker = moniker,
					Id = classId.ToString(),
					Description = "ASIO Devices"
				};
			}
			catch (Exception ex)
			{
				Logger.LogMessage("Error getting ASIO Devices", LogMessageType.Warning, ex);
			}
			return null;
		}
	}
}
