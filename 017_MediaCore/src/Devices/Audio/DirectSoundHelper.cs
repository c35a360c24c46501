/*
 * Enumerates DirectSound capture or playback devices through Dsound.dll and returns them with
 * descriptions made unique by a numbered suffix. Each public method creates a fresh static context
 * under its own lock. The native enumeration calls back synchronously into a shared routine that
 * appends to that context. Without Dsound.dll the lists come back empty.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace MediaCore.Devices.Audio
{
    /// <summary>
    /// WaveDeviceId follows enumeration order: the first device gets -1, the next 0, then 1 and so
    /// on.
    /// </summary>
    public class DirectSoundDeviceInfo
    {
        public Guid DeviceId;
        public string Description;
        public int WaveDeviceId; // for Waveform-x device

        public DirectSoundDeviceInfo(Guid deviceId, string description, int waveDeviceId)
        {
            DeviceId = deviceId;
            Description = description;
            WaveDeviceId = waveDeviceId;
        }
    }

    // Use this helper to get DirectSound device names with same descriptions as in Windows Sound settings. 
    public static class DirectSoundHelper
    {
        /// <summary>
        /// Matches the native enumeration callback; the GUID arrives as a pointer, and returning
        /// true asks for the next device.
        /// </summary>
        private delegate bool LPDSENUMCALLBACK([MarshalAs(UnmanagedType.LPStruct)]
            Guid lpGuid, string lpcstrDescription, string lpcstrModule, IntPtr lpContext);

        [DllImport("Dsound.dll", EntryPoint = "DirectSoundCaptureEnumerate")]
        private static extern int DirectSoundCaptureEnumerate(LPDSENUMCALLBACK lpDSEnumCallBack, IntPtr context);

        [DllImport("Dsound.dll", EntryPoint = "DirectSoundEnumerate")]
        private static extern int DirectSoundEnumerate(LPDSENUMCALLBACK lpDSEnumCallBack, IntPtr context);

        #region class EnumContext
        class EnumContext
        {
            public EnumContext()
            {
                WaveDeviceId = -1;
                Devices = new List<DirectSoundDeviceInfo>();
            }
            public int WaveDeviceId { get; set; }
            public List<DirectSoundDeviceInfo> Devices { get; set; }
        }
        #endregion

        /// <summary>
        /// Separate locks guard the two static contexts, because the callbacks reach their context
        /// through these fields rather than through the context pointer.
        /// </summary>
        static object captureSyncRoot = new object();
        static object playbackSyncRoot = new object();

        static EnumContext captureContext;
        static EnumContext playbackContext;

        public static List<DirectSoundDeviceInfo> GetSoundCaptureList()
        {
            lock (captureSyncRoot)
            {
                // A new context per call means a list already returned to a caller is never
                // appended to by a later enumeration.
                captureContext = new EnumContext();
                try
                {
                    DirectSoundCaptureEnumerate(DirectSoundEnumerateCaptureCallback, IntPtr.Zero);
                }
                catch (DllNotFoundException)
                {
                    // No DirectSound on this system: the list stays empty.
                }

                return captureContext.Devices;
            }
        }

        public static List<DirectSoundDeviceInfo> GetSoundPlaybackList()
        {
            lock (playbackSyncRoot)
            {
                playbackContext = new EnumContext();
                try
                {
                    DirectSoundEnumerate(DirectSoundEnumeratePlaybackCallback, IntPtr.Zero);
                }
                catch (DllNotFoundException)
                {
                    // No DirectSound on this system: the list stays empty.
                }

                return playbackContext.Devices;
            }
        }

        static bool DirectSoundEnumerateCaptureCallback(Guid guid, string description, string module, IntPtr cntx)
        {
            return DirectSoundEnumerateCallback(guid, description, captureContext);
        }

        static bool DirectSoundEnumeratePlaybackCallback(Guid guid, string description, string module, IntPtr cntx)
        {
            return DirectSoundEnumerateCallback(guid, description, playbackContext);
        }

        /// <summary>
        /// Loops until the description is unique within the list. For a second Speakers entry, the
        /// first pass finds a match and tries Speakers(2); if that also exists, the next pass tries
        /// Speakers(3). No space goes before the parenthesis.
        /// </summary>
        static bool DirectSoundEnumerateCallback(Guid guid, string description, EnumContext context)
        {
            bool existing;
            var desc = description;
            var index = 1;
            do
            {
                existing = false;

                for (int i = 0; i < context.Devices.Count && !existing; ++i)
                {
                    if (context.Devices[i].Description == desc)
                    {
                        existing = true;
                        desc = description + '(' + ++index + ')';
                    }
                }
            }
            while (existing);
            // Post-increment hands out the current WaveDeviceId, then advances it for the next
            // device.
            context.Devices.Add(new DirectSoundDeviceInfo(guid, desc, context.WaveDeviceId++));
            return true;
        }
    }
}
