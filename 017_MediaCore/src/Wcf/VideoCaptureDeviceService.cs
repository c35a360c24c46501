/*
 * Exposes one video capture device as a duplex WCF service at
 * 'VideoCaptureDeviceService/<url-encoded id>/'. Property reads pass through to the device.
 * Setting capture settings or the input format updates the device and then sends registered
 * callbacks the value the device now holds. Frames are delivered per session:
 * RegisterSampleGathering gives the calling session a SessionDataReader subscribed to the device's
 * SampleReceived, and VideoSample waits on that reader and returns its latest frame converted by
 * ImageGenerator. A session's reader goes away on UnRegisterSampleGathering or when its channel
 * closes or faults.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading;
using MediaCommon.Events;
using MediaCommon.Video;
using MediaCommon.Utils;
using MediaCommon.Wcf;
using MediaCore.Devices.Video;
using SolbeVex.Common.Wcf.Proxies;

namespace MediaCore.Wcf
{
    /// <summary>
    /// A single instance serves every client, and calls may run concurrently. sessionData is read
    /// and changed under sampleLock.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public class VideoCaptureDeviceService : DuplexWcfServerProxy<IVideoDeviceService, IVideoDeviceServiceCallback>, IVideoDeviceService
    {
        /// <summary>
        /// Keyed by WCF session id, with at most one reader per session.
        /// </summary>
        private readonly Dictionary<String, SessionDataReader> sessionData;

        private readonly IVideoCaptureDevice device;

        private readonly Object sampleLock = new object();

        /// <summary>
        /// VideoSample gives up and returns null after 2 seconds without a new frame.
        /// </summary>
        private readonly TimeSpan videoSampleTimeout = new TimeSpan(0, 0, 2);

        public VideoCaptureDeviceService(IVideoCaptureDevice device)
        {
            this.device = device;

            Service = this;
            // UrlEncode keeps an id containing spaces or slashes as one path segment. For example,
            // 'cam 1' becomes 'cam+1'.
            Path = "VideoCaptureDeviceService/" + System.Web.HttpUtility.UrlEncode(device.Id) + "/";
            sessionData = new Dictionary<String, SessionDataReader>();
        }

        #region Properties

        public String Id
        {
            get
            {
               return device.Id;
            }
        }

        public String Name
        {
            get
            {
                return device.Name;
            }
        }

        public List<VideoFormat> InputFormatList
        {
            get
            {
                return device.InputFormats;
            }
        }

        public VideoCaptureSettings CaptureSettings
        {
            get
            {
                return device.CaptureSettings;
            }
            set
            {
                device.CaptureSettings = value;

                // Callbacks receive the value read back from the device after the set, not the
                // value that was passed in.
                CallbackAction(callback=> callback.OnCaptureSettingsChanged(device.CaptureSettings));
            }
        }
        
        public VideoFormat SelectedInputFormat
        {
            get
            {
                return device.SelectedInputFormat;
            }
            set
            {
                device.SelectedInputFormat = value;
                
                CallbackAction(callback => callback.OnInputFormatChanged(device.SelectedInputFormat));
            }
        }

        public Byte[] VideoSample
        {
            get
            {
                var reader = GetCurrentSesssionDataReader();

                // Returns null both when the session never registered and on timeout. The
                // AutoResetEvent resets on a successful wait, so each call returns only after a
                // frame has arrived since the previous successful call. Frames in between
                // overwrite one another, so only the newest is converted.
                if(reader == null || !reader.SampleAvailable.WaitOne(videoSampleTimeout))
                {
                    return null;
                }

                var currentFormat = reader.CurrentSample.Format;

                return ImageGenerator.GetVideoSample(reader.CurrentSample.Data, currentFormat);
            }
        }

        #endregion

        #region Methods

        public void SetDefaultCaptureSettings()
        {
            device.SetDefaultCaptureSettings();

            CallbackAction(callback=> callback.OnCaptureSettingsChanged(device.CaptureSettings));
        }

        /// <summary>
        /// Must run inside a WCF operation because it reads OperationContext.Current. A second call
        /// from the same session returns early without adding another reader.
        /// GetCurrentSesssionDataReader takes sampleLock again, which works because this thread
        /// already holds it.
        /// </summary>
        public void RegisterSampleGathering()
        {
            lock (sampleLock)
            {
                if(GetCurrentSesssionDataReader() != null)
                {
                    return;
                }

                var callbackId = new SessionDataReader();

                var sessionId = OperationContext.Current.SessionId;

                sessionData.Add(sessionId, callbackId);

                device.SampleReceived += callbackId.VideoDeviceSample;   

                // A session that ends without UnRegisterSampleGathering releases its reader too.
                EventHandler sessionEnded = (sender, e) =>
                {
                    lock (sampleLock)
                    {
                        SessionDataReader reader;
                        // TryGetValue makes this a no-op when UnRegisterSampleGathering has
                        // already removed the reader.
                        if (sessionData.TryGetValue(sessionId, out reader))
                        {
                            device.SampleReceived -= reader.VideoDeviceSample;
                            sessionData.Remove(sessionId);
                        }
                    }
                };
                OperationContext.Current.Channel.Closed += sessionEnded;
                OperationContext.Current.Channel.Faulted += sessionEnded;
            }
        }

        /// <summary>
        /// The device event is detached before the entry is removed, so the reader stops receiving
        /// frames. A session without a reader is ignored.
        /// </summary>
        public void UnRegisterSampleGathering()
        {
            lock (sampleLock)
            {
                var callbackId = GetCurrentSesssionDataReader();

                if(callbackId == null)
                {
                    return;
                }

                device.SampleReceived -= callbackId.VideoDeviceSample;

                sessionData.Remove(OperationContext.Current.SessionId);   
            }
        }
        
        public void Open()
        {
            AddCallback();
        }

        public void Close()
        {
            RemoveCallback();
        }

        public void CheckPulse()
        { 
        
        }

        /// <summary>
        /// Looks up the current operation's session id and returns null for a session that has not
        /// registered.
        /// </summary>
        private SessionDataReader GetCurrentSesssionDataReader()
        {
            lock (sampleLock)
            {
                if(!sessionData.ContainsKey(OperationContext.Current.SessionId))
                {
                    return null;
                }

                return sessionData[OperationContext.Current.SessionId];
            }
        }
        #endregion

        /// <summary>
        /// Keeps only the most recent frame. Each sample replaces the previous one and sets
        /// SampleAvailable, which stays set until one wait consumes it.
        /// </summary>
        private class SessionDataReader
        {
            public SessionDataReader()
            {
                SampleAvailable = new AutoResetEvent(false);
            }

            public SampleEventArgs<VideoFormat> CurrentSample
            {
                get;
                private set;
            }

            public AutoResetEvent SampleAvailable
            {
                get;
                private set;
            }

            public void VideoDeviceSample(object sender, SampleEventArgs<VideoFormat> e)
            {
                CurrentSample = e;
                SampleAvailable.Set();
            }
        }
    }
}
