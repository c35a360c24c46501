/*
 * Defines a session-based duplex WCF contract for listing, finding, validating, adding, saving and
 * removing StationModel records, with change notices sent back to clients through
 * IStationServiceCallback.
 */
namespace SolbeVex.Common.WCF.StationManager
{
    using System.Collections.Generic;
    using System.ServiceModel;

    using SolbeVex.Common.Wcf.Proxies;

    [ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(IStationServiceCallback))]
    public interface IStationService : IWcfService
    {
        /// <summary>
        /// With IsInitiating set to false on every operation here, none of them may be the first
        /// call of a session, so a session must already be open.
        /// </summary>
        [OperationContract(IsInitiating = false)]
        IEnumerable<StationModel> GetStations();

        [OperationContract(IsInitiating = false)]
        StationModel FindStationByName(string name);

        [OperationContract(IsInitiating = false)]
        [FaultContract(typeof(System.Exception))]
        bool ValidateStation(StationModel station);

        [OperationContract(IsInitiating = false)]
        bool AddStation(StationModel station);

        [OperationContract(IsInitiating = false)]
        bool SaveStation(StationModel station);

        [OperationContract(IsInitiating = false)]
        bool RemoveStation(StationModel station);
    }
}
