namespace MediaCommon.Wcf
{
    using System.ServiceModel;

    /// <summary>
    /// Id and Name are initiating by default, so one of them must be the first call on the derived
    /// device contracts to create the session.
    /// </summary>
    [ServiceContract(SessionMode = SessionMode.Required)]
    public interface IIdentityService : SolbeVex.Common.Wcf.Proxies.IWcfService
    {
        /// <summary>
        /// Gets the Id for this Service (Identity of item).
        /// </summary>
        string Id
        {
            // Initiating: this call may open the session required by the derived contracts.
            [OperationContract]
            get;
        }

        /// <summary>
        /// Gets the Name for this Service (Identity of item).
        /// </summary>
        string Name
        {
            [OperationContract]
            get;
        }
    }
}
