/*
 * Plain holder for a connect attempt's outcome: a status, the transport used and, on failure, an
 * error message.
 */
namespace SolbeVex.MediaProxy.Format
{
    /// <summary>
    /// Connection response from relay
    /// </summary>
    public class ConnectionResult
    {
        public ConnectedStatus ConnectedStatus
        {
            get;
            set;
        }

        public IMediaRelayTransport Transport
        {
            get;
            set;
        }

        public string ErrorMsg
        {
            get;
            set;
        }
    }
}
