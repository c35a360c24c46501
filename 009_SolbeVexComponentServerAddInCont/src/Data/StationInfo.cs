/*
 * Holds a station's name and password as a read-only serializable pair, which the host returns in
 * sequence from GetStations.
 */
namespace SolbeVex.Component.Server.AddIn.Contracts.Data
{
    using System;

    [Serializable]
    public class StationInfo
    {
        /// <summary>
        /// Both values are kept as passed, including null.
        /// </summary>
        public StationInfo(string name, string password)
        {
            this.Name = name;
            this.Password = password;
        }
        #region Properties
        
        public string Name
        {
            get; private set;
        }

        public string Password
        {
            get; private set;
        }
        #endregion
    }
}
