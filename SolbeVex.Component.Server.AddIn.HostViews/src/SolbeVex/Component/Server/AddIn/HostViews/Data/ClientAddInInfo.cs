namespace SolbeVex.Component.Server.AddIn.HostViews.Data
{
    using System;

    /// <summary>
    /// Describes a client AddIn that a server AddIn offers, with the user groups that may use it.
    /// </summary>
    [Serializable]
    public class ClientAddInInfo
    {
        public ClientAddInInfo(Guid id, string name, Version version, Uri packageUri, string[] userGroups)
        {
            this.Id = id;
            this.Name = name;
            this.Version = version;
            this.PackageUri = packageUri;
            this.UserGroups = userGroups;
        }

        public Guid Id
        {
            get;
            private set;
        }

        public string Name
        {
            get;
            private set;
        }

        public Version Version
        {
            get;
            private set;
        }

        public Uri PackageUri
        {
            get;
            private set;
        }

        /// <summary>
        /// The array is stored as given, not copied; the private setter does not stop changes to
        /// its elements.
        /// </summary>
        public string[] UserGroups
        {
            get;
            private set;
        }
    }

    [Serializable]
    public class ClientAddInInfoEventArgs : EventArgs
    {
        /// <summary>
        /// clientAddIn may be null; the adapters pass null on when the event they receive carries
        /// none.
        /// </summary>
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
