/*
 * Builds mount mediators by resolving them from a Unity container and then wiring their model and
 * logger before initialising them.
 */
namespace SolbeVex.MediaEncoder.UI.Factories
{
    #region Namespaces

    using SolbeVex.Common.Logging.Logger;
    using SolbeVex.MediaEncoder.Models.Station;
    using SolbeVex.MediaEncoder.UI.Mediators;
    using SolbeVex.MediaEncoder.UI.ViewModels;

    using Unity;
    #endregion

    public class MountMediatorFactory : IMountMediatorFactory
    {
        /// <summary>
        /// Must be assigned before CreateMountMediator is called, because resolution goes through
        /// it. The getter is private, so only this class reads it.
        /// </summary>
        public IUnityContainer Container { private get; set; }

        public MountMediator CreateMountMediator(MountModel model, ILogger logger)
        {
            var mountMediator = Container.Resolve<MountMediator>();

            // Model is assigned before Logger because MountMediator's Logger setter reads Name,
            // which comes from Model.Name.
            mountMediator.Model = model;
            mountMediator.Logger = logger.GetLogger(mountMediator);
            // Initialize runs last because it reads both Model and ViewModel.
            mountMediator.Initialize();

            return mountMediator;
        }
    }
}
