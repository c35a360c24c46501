/*
 * One-way callbacks that the service sends to session clients when a station is added, modified or
 * removed, without waiting for replies.
 */
namespace SolbeVex.Common.WCF.StationManager
{
    using System.ServiceModel;

    public interface IStationServiceCallback 
    {
        [OperationContract (IsOneWay = true)]
        void OnStationAdded(StationModel station);

        [OperationContract (IsOneWay = true)]
        void OnStationModified(StationModel station);

        [OperationContract (IsOneWay = true)]
        void OnStationRemoved(StationModel station);
    }
}
