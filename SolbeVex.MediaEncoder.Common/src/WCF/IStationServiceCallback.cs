using System.ServiceModel;
using SolbeVex.MediaEncoder.Models.Station;

namespace SolbeVex.MediaEncoder.WCF
{
    /// <summary>
    /// One-way, so a slow or gone client never holds up the encoder.
    /// </summary>
    public interface IStationServiceCallback
    {
        [OperationContract(IsOneWay = true)]
        void OnMountCreated(MountModel mount);

        [OperationContract(IsOneWay = true)]
        void OnMountUpdated(int updateId, MountModel mount);

        [OperationContract(IsOneWay = true)]
        void OnMountDeleted(MountModel mount);
    }
}
