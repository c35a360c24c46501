/*
 * Describes one client add-in by id, name, version, package location and user groups; it travels
 * as serializable data inside ClientAddInInfoEventArgs.
 */
namespace SolbeVex.Component.Server.AddIn.Contracts.Data
{
    using System;

    [Serializable]
    public class ClientAddInInfo
    {
        public ClientAddInInfo(Guid id, string name, Version version, Uri packageUri, string[] userGroups)
        {
            this.Id = id;
            this.Name = name;
            this.Version = version;
            this.PackageUri = packageUri;
            // The array is stored as given rather than copied, so later changes to its elements by
            // the caller show through here.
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

        public string[] UserGroups
        {
            get;
            private set;
        }
    }
}
