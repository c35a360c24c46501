/*
 * Event data carrying the Server that raised the event, such as ComponentServiceStarted; the
 * server is fixed at construction.
 */
using System;


namespace SolbeVex.StationManagerClient.Core
{
    public class ServerEventArgs : EventArgs
    {
        private readonly Server server;

        public ServerEventArgs(Server server)
        {
            this.server = server;
        }

        public Server Server
        {
            get { return server; }
        }
    }
}
