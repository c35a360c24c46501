/*
 * Adapts TcpListener to BaseServer. OnStart binds a listener on all IPv4 addresses at Port, and
 * GetConnection accepts one TcpClient at a time. OnStop stops the listener so the blocked accept
 * fails and the loop ends.
 */
using System.Net;
using System.Net.Sockets;

namespace SolbeVex.Common.Server
{
    public class TcpServer : BaseServer< TcpClient >
    {
        private TcpListener tcpListener;

        public int Port { get; set; }

        #region Life cycle

        protected override void OnStart()
        {
            Logger.LogMessage( "Listening to port " + Port );
            // A new listener is built on every start, using the current Port.
            tcpListener      = new TcpListener( IPAddress.Any, Port );
            tcpListener.Start();

            IPEndPoint localEp = (IPEndPoint) tcpListener.LocalEndpoint;

            // Writing the bound port back turns a Port of 0 into the port the system picked, and
            // later starts reuse that port.
            Port = localEp.Port;            
        }

        protected override void OnStop()
        {
            // Nulling the field makes the next OnStart create a new listener.
            if( tcpListener != null )
                tcpListener.Stop();
            tcpListener = null;
        }

        #endregion

        #region Connection

        protected override TcpClient GetConnection()
        {
            return tcpListener.AcceptTcpClient();
        }

        protected override string GetConnectionName( TcpClient client )
        {
            // The remote endpoint names the client's handler thread.
            return client.Client.RemoteEndPoint.ToString();
        }

        protected override void CloseConnection( TcpClient client )
        {
            client.Close();
        }
 
        #endregion

    }
}
