/*
 * Declares the session-bound WCF contract a client uses to read the station list and, for a
 * station chosen by name, to start or abort profanity filtering or store a cue-point delay
 * correction.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using SolbeVex.Common.Wcf.Proxies;

namespace SolbeVex.MediaProxy.Common.WCF
{
    [ServiceContract(CallbackContract = null, SessionMode = SessionMode.Required)]
    public interface IStationService : IWcfService
    {
        List<StationModel> Stations { [OperationContract] get; }

        [OperationContract]
        void StartProfanityFiltering(String stationName, TimeSpan delay);
        
        [OperationContract]
        void AbortProfanityFiltering(String stationName);
        
        [OperationContract]
        void SaveCuepointDelayCorrection(String stationName, TimeSpan updatedDelayCorrection);
    }
}
