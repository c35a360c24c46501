/*
 * Connects an audio playback device service to its view model: binding copies the service's id and
 * name onto the view model, and the first Dispose releases the service, after which binding does
 * nothing.
 */
namespace MediaUI.Mediators
{
    using MediaUI.Wcf;
    using MediaUI.ViewModels;

    public class AudioPlaybackDeviceMediator : DeviceServiceMediator<AudioPlaybackDeviceClientService, DeviceViewModel>
    {
        private bool disposed;
        public override void Dispose()
        {
            if (this.disposed)
            {
                return;
            }

            this.disposed = true;
            Service.Dispose();
        }
        public override void BindDevice()
        {
            if (this.disposed)
            {
                return;
            }

            if (this.Service == null)
            {
                return;
            }

            ViewModel.ID = Service.Id;
            ViewModel.Name = Service.Name;
        }
    }
}
