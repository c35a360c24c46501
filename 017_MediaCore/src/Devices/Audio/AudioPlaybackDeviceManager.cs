/*
 * Reconciles the manager's device list with the audio renderers DirectShow currently reports,
 * raising added and removed notifications for the difference. Display names come from the
 * DirectSound playback list when a renderer's GUID matches, so they line up with the names the
 * system shows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DirectShowLib;
using SolbeVex.Common.Logging;
using MediaCommon.Audio;
using MediaCore.Filters.Custom;

namespace MediaCore.Devices.Audio
{
    public class AudioPlaybackDeviceManager : DirectShowDeviceManager<IAudioPlaybackDevice>
    {
        #region Method DirectShowDeviceManager

        /// <summary>
        /// Runs entirely under timeoutLock so two refreshes cannot interleave. Devices still left
        /// in removedDevices when the loop ends were not reported this time and are removed.
        /// </summary>
        protected override void UpdateDeviceList()
        {
            using (timeoutLock.Lock())
            {
                List<IAudioPlaybackDevice> removedDevices = new List<IAudioPlaybackDevice>(devices);
                List<DirectSoundDeviceInfo> directSoundDevices = DirectSoundHelper.GetSoundPlaybackList();
                foreach (DsDevice dev in DsDevice.GetDevicesOfCat(FilterCategory.AudioRendererCategory))
                {
                    string deviceId;
                    // Renderers without a DSGuid property are skipped, so a known device that no
                    // longer reports one ends up removed.
                    if (dev.Mon.TryGetPropBagValue("DSGuid", out deviceId))
                    {
                        // Ids are lowercased so they compare equal to ids stored by earlier
                        // passes, which were lowercased the same way; the Guid match below ignores
                        // case anyway.
                        deviceId = deviceId.ToLower();
                        string deviceName;
                        dev.Mon.TryGetPropBagValue("FriendlyName", out deviceName);

                        Guid deviceGuid = new Guid(deviceId);
                        DirectSoundDeviceInfo directSoundDevice = directSoundDevices.FirstOrDefault(d => d.DeviceId == deviceGuid);
                        if (directSoundDevice != null)
                        {
                            deviceName = directSoundDevice.Description;
                        }

                        IAudioPlaybackDevice device = devices.FirstOrDefault(d => d.Id == deviceId);
                        if (device != null)
                        {
                            removedDevices.Remove(device);
                        }
                        else
                        {
                            // A device whose construction throws is logged and not added, so the
                            // next refresh tries it again.
                            try
                            {
                                device = new AudioPlaybackDevice(Logger.GetLogger("AudioPlaybackDevice"), dev.Mon, deviceName, deviceId);
                                OnDeviceAdded(device);
                            }
                            catch (Exception ex)
                            {
                                Logger.LogMessage("Error creating AudioPlaybackDevice " + deviceId, LogMessageType.Error, ex);
                            }
                        }
                    }
                }

                removedDevices.ForEach(OnDeviceRemoved);
            }
        }
        #endregion
    }
}
