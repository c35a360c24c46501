using System.ServiceModel;

namespace SolbeVex.Common.Wcf.Proxies
{
    ///<summary>Service contract for Wcf services</summary>
    [ServiceContract]
    public interface IWcfService
    {
        ///<summary>Open the channel</summary>
        [OperationContract(IsInitiating = true)]
        void Open();

        ///<summary>Close the channel</summary>
        [OperationContract(IsInitiating = false, IsTerminating = true)]
        void Close();

        ///<summary>Determine whether the server is connected on the other end of this channel</summary>
        [OperationContract(IsInitiating = false)]
        void CheckPulse();
    }
}
