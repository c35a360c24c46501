/*
 * Wraps one ClientAddInInfo as serializable event data for the contract's ClientAddInAdded and
 * ClientAddInRemoved events.
 */
namespace SolbeVex.Component.Server.AddIn.Contracts.Data
{
    using System;

    [Serializable]
    public class ClientAddInInfoEventArgs : EventArgs
    {
        public ClientAddInInfoEventArgs(ClientAddInInfo clientAddIn)
        {
            this.ClientAddIn = clientAddIn;
        }

        public ClientAddInInfo ClientAddIn
        {
            get;
            private set;
        }
    }
}
