/*
 * StartUp tags the logger with the device id and opens a duplex channel at an address built from
 * that id, passing this object as the callback target. Every IVideoDeviceService member forwards
 * to safeService, which OnNewChannelCreated replaces, so these members may be used only after a
 * channel has been created. Device callbacks arrive through OnInputFormatChanged and
 * OnCaptureSettingsChanged and are raised again as events on the WCF thread.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Web;
using MediaCommon.Video;
using MediaCommon.Wcf;
using MediaUI.Wcf.SafeWrappers;
using SolbeVex.Common.Events;
using SolbeVex.Common.Logging;
using SolbeVex.Common.Wcf.Proxies;
using SolbeVex.Common.Wcf.Settings;

namespace MediaUI.Wcf
{
    /// <summary>
    /// Client side of the duplex video capture device channel, like AudioCaptureDeviceClientService:
    /// calls go through a safe wrapper rebuilt on each new channel, and the device's format and
    /// settings changes come back as FormatChanged and CaptureSettingsChanged. The callbacks run on
    /// WCF threads (OnCaptureSettingsChanged is answered, so it must not wait for the UI thread).
    /// </summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public class VideoCaptureDeviceClientService :
        WcfDuplexClientProxy<IVideoDeviceService>,
        IVideoDeviceService,
        IVideoDeviceServiceCallback
    {
        /// <summary>
        /// Null until the first channel is created; replaced without a lock each time a new channel
        /// is created.
        /// </summary>
        private VideoCaptureDeviceClientServiceSafe safeService;

        /// <summary>
        /// Handlers run on the WCF callback thread and must switch to the UI thread themselves
        /// before touching bound state.
        /// </summary>
        public event EventHandler<EventArgs<VideoFormat>> FormatChanged = delegate { };
        public event EventHandler<EventArgs<VideoCaptureSettings>> CaptureSettingsChanged = delegate { };

        public override void StartUp(WcfClientSettings settings, string deviceId)
        {
            Logger.Context["DeviceId"] = deviceId;
            // UrlEncode keeps the id to one path segment; for example, the id "a b/c" becomes
            // "a+b%2fc", giving the address VideoCaptureDeviceService/a+b%2fc/.
            StartService<IVideoDeviceServiceCallback>(settings, "VideoCaptureDeviceService/" + HttpUtility.UrlEncode(deviceId) + "/", this);
        }

        public string Id { get { return safeService.Id; } }

        public string Name { get { return safeService.Name; } }

        public VideoCaptureSettings CaptureSettings
        {
            get { return safeService.CaptureSettings; }
            set { safeService.CaptureSettings = value; }
        }

        public VideoFormat SelectedInputFormat
        {
            get { return safeService.SelectedInputFormat; }
            set { safeService.SelectedInputFormat = value; }
        }

        public List<VideoFormat> InputFormatList { get { return safeService.InputFormatList; } }

        public byte[] VideoSample { get { return safeService.VideoSample; } }

        public void RegisterSampleGathering()
        {
            safeService.RegisterSampleGathering();
        }

        public void UnRegisterSampleGathering()
        {
            safeService.UnRegisterSampleGathering();
        }

        public void SetDefaultCaptureSettings()
        {
            safeService.SetDefaultCaptureSettings();
        }

        /// <summary>
        /// Open, Close and CheckPulse act on the wrapper for the current channel, so after a
        /// channel is replaced they reach the new one.
        /// </summary>
        public void Open()
        {
            safeService.Open();
        }

        public void Close()
        {
            safeService.Close();
        }

        public void CheckPulse()
        {
            safeService.CheckPulse();
        }

        public void OnInputFormatChanged(VideoFormat inputFormat)
        {
            FormatChanged(this, new EventArgs<VideoFormat>(inputFormat));
        }

        /// <summary>
        /// Raised synchronously, so this callback is answered only after every handler has
        /// returned.
        /// </summary>
        public void OnCaptureSettingsChanged(VideoCaptureSettings captureSettings)
        {
            CaptureSettingsChanged(this, new EventArgs<VideoCaptureSettings>(captureSettings));
        }

        protected override void OnNewChannelCreated(object sender, EventArgs e)
        {
            // The base runs first so that Service already refers to the new channel when the
            // wrapper captures it.
            base.OnNewChannelCreated(sender, e);

            safeService = new VideoCaptureDeviceClientServiceSafe(Service);
            // Each new wrapper gets its own logger, which is where its failed calls are written.
            safeService.Logger = Logger.GetLogger(safeService);
        }
    }
}
