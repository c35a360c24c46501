namespace SolbeVex.Component.Server.AddIn.HostViews.Data
{
    using System;

    [Serializable]
    public class StationInfo
    {
        public StationInfo(string name, string password)
        {
            this.Name = name;
            // The password is held as plain text and is serialized with the object.
            this.Password = password;
        }

        public string Name
        {
            get; private set;
        }

        public string Password
        {
            get; private set;
        }
    }
}
