/*
 * Event data that hands an event's handlers the client add-in proxy the event is about.
 */
using System;

namespace SolbeVex.Client.HostBase.Core.AddInEventArgs
{
    public class ClientAddInEventArgs : EventArgs
    {
        public ClientAddInEventArgs(ClientAddInProxy clientAddIn)
        {
            ClientAddIn = clientAddIn;
        }

        /// <summary>
        /// Set only by the constructor.
        /// </summary>
        public ClientAddInProxy ClientAddIn { get; private set; }
    }
}
