/*
 * Contract for building a mount mediator from a mount model and a parent logger.
 */
namespace SolbeVex.MediaEncoder.UI.Factories
{
    using SolbeVex.Common.Logging.Logger;
    using SolbeVex.MediaEncoder.Models.Station;
    using SolbeVex.MediaEncoder.UI.Mediators;

    public interface IMountMediatorFactory
    {
         MountMediator CreateMountMediator(MountModel model, ILogger logger);
    }
}
