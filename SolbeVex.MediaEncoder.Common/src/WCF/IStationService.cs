using System.Collections.Generic;
using System.ServiceModel;
using SolbeVex.Common.Wcf.Proxies;
using SolbeVex.MediaEncoder.Models.Station;

namespace SolbeVex.MediaEncoder.WCF
{
    /// <summary>
    /// The encoder's service per station (path "StationService/&lt;station&gt;/"): its mounts, the
    /// device choices of their tracks, and mount callbacks to the clients that called Open.
    /// </summary>
    [ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(IStationServiceCallback))]
    public interface IStationService : IWcfService
    {
        string Name { [OperationContract(IsInitiating = false)] get; }

        List<MountModel> Mounts { [OperationContract(IsInitiating = false)] get; }

        [OperationContract(IsInitiating = false)]
        void SetAudioDevice(string mountName, List<int> trackIds, string deviceId);

        [OperationContract(IsInitiating = false)]
        void SetVideoDevice(string mountName, List<int> trackIds, string deviceId);

        [OperationContract(IsInitiating = false)]
        void SetDefaultAudioDevice(string deviceId);
    }
}
