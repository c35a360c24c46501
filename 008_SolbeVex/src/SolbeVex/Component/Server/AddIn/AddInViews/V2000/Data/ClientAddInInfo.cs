using System;
namespace SolbeVex.Component.Server.AddIn.AddInViews.V2000.Data
{
    /// <summary>
    /// Describes a ClientAddIn, including which user groups (if any) support its use.
    /// </summary>
    [Serializable()]
    public class ClientAddInInfo
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ClientAddInInfo"/> class.
        /// </summary>
        /// <param name="id">The unique identifier for the AddIn.</param>
        /// <param name="name">The name of the AddIn.</param>
        /// <param name="version">The current version of the AddIn.</param>
        /// <param name="packageUri">Refers to a ClickOnce manifest where an AddIn package is located.</param>
        /// <param name="userGroups">The metadata user groups that are supported by the AddIn.</param>
        public ClientAddInInfo(Guid id, string name, Version version, Uri packageUri, string[] userGroups)
        {
            // None of these arguments are checked. A null name, version, packageUri or userGroups
            // is stored as given, so consumers must handle nulls themselves.
            Id = id;
            Name = name;
            Version = version;
            PackageUri = packageUri;
            // The array reference is stored without being copied, and its elements stay writable
            // even though the property setter is private. A caller that keeps the array can still
            // change its contents.
            UserGroups = userGroups;
        }

        /// <summary>
        /// Gets the unique identifier of the AddIn.
        /// </summary>
        public Guid Id { get; private set; }

        /// <summary>
        /// Gets the name of the AddIn.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Gets the version of the AddIn.
        /// </summary>
        public Version Version { get; private set; }

        /// <summary>
        /// Gets a Uri refering to a ClickOnce manifest from where the AddIn files can be downloaded.
        /// </summary>
        public Uri PackageUri { get; private set; }

        /// <summary>
        /// Gets the metadata user groups that are compatible with the AddIn.
        /// </summary>
        public string[] UserGroups { get; private set; }
    }

    /// <summary>
    /// Provides arguments for events involving an AddIn.
    /// </summary>
    [Serializable()]
    public class ClientAddInInfoEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ClientAddInInfoEventArgs"/> class.
        /// </summary>
        /// <param name="clientAddIn">The client AddIn that is the subject of a server event.</param>
        public ClientAddInInfoEventArgs(ClientAddInInfo clientAddIn)
        {
            // The client add-in may be null because it is not checked. Since the class is
            // serializable, a receiver in another domain gets its own copy of this object graph.
            ClientAddIn = clientAddIn;
        }

        /// <summary>
        /// Gets the client AddIn object that is the subject of the event.
        /// </summary>
        public ClientAddInInfo ClientAddIn { get; private set; }
    }
}
