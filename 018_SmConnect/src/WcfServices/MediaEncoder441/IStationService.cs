/*
 * Declares the duplex WCF contract of a 4.4.1 encoder station. Its calls match 4.3.0, but it takes
 * MountModel from the 4.4.1 models and sends mount updates with an extra id. Sessions are
 * required, and each operation here is non-initiating.
 */
using System.Collections.Generic;
using System.ServiceModel;
using SmConnect.WcfModels.MediaEncoder441;
using SolbeVex.Common.Wcf.Proxies;

namespace SmConnect.WcfServices.MediaEncoder441
{
    /// <summary>
    /// The StationService of Media Encoder 4.4.1 (path "StationService/&lt;station&gt;/"), named as the
    /// encoder names it so that the messages match.
    /// </summary>
    [ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(IStationServiceCallback))]
    public interface IStationService : IWcfService
    {
        /// <summary>
        /// A service call on each read, so a caller that needs the name repeatedly must keep the
        /// value.
        /// </summary>
        string Name { [OperationContract(IsInitiating = false)] get; }

        List<MountModel> Mounts { [OperationContract(IsInitiating = false)] get; }

        /// <summary>
        /// Sets the audio device for the given tracks of the named mount.
        /// </summary>
        [OperationContract(IsInitiating = false)]
        void SetAudioDevice(string mountName, List<int> trackIds, string deviceId);

        [OperationContract(IsInitiating = false)]
        void SetVideoDevice(string mountName, List<int> trackIds, string deviceId);

        [OperationContract(IsInitiating = false)]
        void SetDefaultAudioDevice(string deviceId);
    }

    /// <summary>
    /// The callback must match this signature exactly; a client built for the older callback would
    /// not receive 4.4.1 updates.
    /// </summary>
    public interface IStationServiceCallback
    {
        [OperationContract(IsOneWay = true)]
        void OnMountCreated(MountModel mount);

        /// <summary>
        /// Unlike earlier versions, each update notice carries an update id alongside the mount.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnMountUpdated(int updateId, MountModel mount);

        [OperationContract(IsOneWay = true)]
        void OnMountDeleted(MountModel mount);
    }
}
