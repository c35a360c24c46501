/*
 * Ties a video capture device service to its view model in both directions: format and
 * capture-setting changes on either side are forwarded to the other, and a reset request from the
 * view model restores the service's default settings. When gathering starts through the base
 * counter, it registers with the service, fills the format list once, applies the current settings
 * and starts a background loop that turns the service's latest sample bytes into a JPEG image
 * shown in the view model. Dispose stops that loop first, then detaches each handler attached by
 * BindDevice and releases the service.
 */
namespace MediaUI.Mediators
{
    using System;
    using System.Windows.Media;
    using MediaCommon.Utils;
    using MediaCommon.Video;
    using MediaUI.ViewModels;
    using MediaUI.Wcf;
    using SolbeVex.Common.Events;
    using SolbeVex.Common.Threading;

    public class VideoCaptureDeviceMediator : DeviceServiceMediator<VideoCaptureDeviceClientService, VideoCaptureDeviceViewModel>
    {
        public VideoCaptureDeviceMediator()
        {
            // The updater is created with the mediator, but it is started only by
            // StartSampleGathering and stopped by StopSampleGathering.
            imageUpdater = new ImageUpdater(this);
        }

        public override void Dispose()
        {
            if (disposed)
            {
                return;
            }

            disposed = true;

            // The updater stops first, so it no longer reads samples from the service released
            // below.
            imageUpdater.Dispose();

            ViewModel.FormatChanged -= OnViewModelFormatChanged;
            Service.FormatChanged -= OnServiceFormatChanged;

            ViewModel.ResetCaptureDeviceSettings -= OnResetCaptureDeviceSettings;

            ViewModel.CaptureSettingsChanged -= OnViewModelCaptureSettingsChanged;
            Service.CaptureSettingsChanged -= OnServiceCaptureSettingsChanged;

            Service.UnRegisterSampleGathering();
            Service.Dispose();
        }

        public override void BindDevice()
        {
            if (Service == null)
            {
                return;
            }

            // The base Id property reads ViewModel.ID, so copying the id here is what gives the
            // mediator its identity.
            ViewModel.ID = Service.Id;
            ViewModel.Name = Service.Name;

            ViewModel.FormatChanged += OnViewModelFormatChanged;
            Service.FormatChanged += OnServiceFormatChanged;

            ViewModel.ResetCaptureDeviceSettings += OnResetCaptureDeviceSettings;

            ViewModel.CaptureSettingsChanged += OnViewModelCaptureSettingsChanged;
            Service.CaptureSettingsChanged += OnServiceCaptureSettingsChanged;
        }

        public void SetImage(ImageSource imageSource)
        {
            ViewModel.VideoSample = imageSource;
        }

        protected override void StartSampleGathering()
        {
            Service.RegisterSampleGathering();

            InitializeFormats();
            var settings = Service.CaptureSettings;
            ViewModel.AppySettings(settings);

            imageUpdater.Start();
        }

        protected override void StopSampleGathering()
        {
            Service.UnRegisterSampleGathering();
            imageUpdater.Stop();
        }

        private void InitializeFormats()
        {
            // Without this flag, a second start would append the service's format list to
            // ViewModel.InputFormats again.
            if (formatsInitialized)
            {
                return;
            }

            formatsInitialized = true;
            Service.InputFormatList.ForEach(i => ViewModel.InputFormats.Add(i));
            ViewModel.SelectedFormat = Service.SelectedInputFormat;
        }

        private void OnViewModelFormatChanged(object sender, EventArgs<VideoFormat> e)
        {
            Service.SelectedInputFormat = e.EventData;
        }

        private void OnServiceFormatChanged(object sender, EventArgs<VideoFormat> e)
        {
            ViewModel.SelectedFormat = e.EventData;
        }

        private void OnViewModelCaptureSettingsChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // The whole settings object from the view model is sent, whichever single property
            // changed.
            Service.CaptureSettings = ViewModel.VideoCaptureSettings;
        }

        private void OnServiceCaptureSettingsChanged(object sender, EventArgs<VideoCaptureSettings> e)
        {
            ViewModel.AppySettings(e.EventData);
        }

        private void OnResetCaptureDeviceSettings(object sender, EventArgs eventArgs)
        {
            Service.SetDefaultCaptureSettings();
        }

        private bool disposed;
        private bool formatsInitialized;
        private readonly ImageUpdater imageUpdater;

        /// <summary>
        /// Runs on its own loop, owned by one mediator, reading samples through that mediator's
        /// service.
        /// </summary>
        private class ImageUpdater : BaseRunnable
        {
            public ImageUpdater(VideoCaptureDeviceMediator mediator)
            {
                imageGenerator = new ImageGenerator();
                this.mediator = mediator;
            }

            protected override void Run()
            {
                while (IsRunning)
                {
                    // With no service a blank image is shown and the loop ends entirely, not just
                    // for this pass.
                    if (mediator.Service == null)
                    {
                        mediator.ViewModel.VideoSample = imageGenerator.GenerateBlankImage();
                        return;
                    }

                    var imageBytes = mediator.Service.VideoSample;
                    // The call waits for the UI thread, so each pass shows one frame before the
                    // next sample is read; the loop adds no delay of its own.
                    mediator.DispatchOnUiThreadSync(() => mediator.SetImage(imageGenerator.GenerateJpeg(imageBytes)));
                }
            }

            private readonly ImageGenerator imageGenerator;
            private readonly VideoCaptureDeviceMediator mediator;
        }
    }
}
