/*
 * Each getter passes TryGetValue its fallback and a lambda that reads the wrapped Service, and
 * each setter and method hands its call to TryExecuteAction. Callers must therefore expect null
 * from CaptureSettings, SelectedInputFormat and VideoSample, and an empty list from
 * InputFormatList.
 */
using System;
using System.Collections.Generic;
using MediaCommon.Video;
using MediaCommon.Wcf;
using SolbeVex.Common.Wcf.Services;

namespace MediaUI.Wcf.SafeWrappers
{
    /// <summary>
    /// Like AudioCaptureDeviceClientServiceSafe: a failing call is logged and gives the fallback
    /// (empty Id and Name, null settings, format and sample, an empty format list).
    /// </summary>
    class VideoCaptureDeviceClientServiceSafe :
        SafeWcfService<IVideoDeviceService>,
        IVideoDeviceService
    {
        /// <summary>
        /// Internal, so only code in this assembly, such as the client service building one for
        /// each new channel, can create it.
        /// </summary>
        internal VideoCaptureDeviceClientServiceSafe(IVideoDeviceService service)
            : base(service)
        {
        }

        public string Id
        {
            get { return TryGetValue(String.Empty, () => Service.Id); }
        }

        public string Name
        {
            get { return TryGetValue(String.Empty, () => Service.Name); }
        }

        public VideoCaptureSettings CaptureSettings
        {
            // The type argument is given explicitly because a bare null fallback leaves T
            // undetermined.
            get { return TryGetValue<VideoCaptureSettings>(null, () => Service.CaptureSettings); }
            // A failing set is only logged; the caller gets no sign that the device kept its old
            // settings.
            set { TryExecuteAction(() => Service.CaptureSettings = value); }
        }

        public VideoFormat SelectedInputFormat
        {
            get { return TryGetValue<VideoFormat>(null, () => Service.SelectedInputFormat); }
            set { TryExecuteAction(() => Service.SelectedInputFormat = value); }
        }

        public List<VideoFormat> InputFormatList
        {
            // A new empty list is made for each read, so a caller changing the fallback changes no
            // shared list.
            get { return TryGetValue(new List<VideoFormat>(), () => Service.InputFormatList); }
        }

        public byte[] VideoSample
        {
            get { return TryGetValue<byte[]>(null, () => Service.VideoSample); }
        }

        public void RegisterSampleGathering()
        {
            TryExecuteAction(Service.RegisterSampleGathering);
        }

        public void UnRegisterSampleGathering()
        {
            TryExecuteAction(Service.UnRegisterSampleGathering);
        }

        public void SetDefaultCaptureSettings()
        {
            TryExecuteAction(Service.SetDefaultCaptureSettings);
        }
    }
}
