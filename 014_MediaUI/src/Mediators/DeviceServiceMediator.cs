/*
 * Defines the shared base for mediators that pair a device service with a view model, using the
 * view model's ID as the mediator's Id. Sample gathering is reference counted here, and derived
 * classes supply what starting and stopping actually do.
 */
namespace MediaUI.Mediators
{
    using System;
    using MediaUI.ViewModels;
    using MediaCommon.Wcf;
    using SolbeVex.Common.UI.ApplicationControl;

    public interface IDeviceServiceMediator
    {
        string Id { get; }
    }

    public abstract class DeviceServiceMediator<TService, TViewModel> : BaseMediator, IDeviceServiceMediator, IDisposable
                                                                       where TService : IIdentityService
                                                                       where TViewModel : DeviceViewModel
    {
        protected string SettingsPanelTitle { get; set; }
        
        public TService Service { get; set; }
        public TViewModel ViewModel { get; set; }

        public string Id
        {
            get { return ViewModel.ID; }
        }
        
        public abstract void Dispose();

        public virtual void RegisterSampleGathering()
        {
            // The post-increment tests the old count, so only the call that takes it from 0 to 1
            // starts gathering; three registrations start it once.
            if (sampleGatherers++ == 0)
            {
                StartSampleGathering();
            }
        }

        public virtual void UnRegisterSampleGathering()
        {
            // An unregistration with nothing registered is ignored, so the count never goes
            // negative and stop is not called twice.
            if (sampleGatherers == 0)
            {
                return;
            }

            if (--sampleGatherers == 0)
            {
                StopSampleGathering();
            }
        }

        protected virtual void StartSampleGathering()
        {
        }

        protected virtual void StopSampleGathering()
        {
        }

        private int sampleGatherers;

        public abstract void BindDevice();
    }
}
