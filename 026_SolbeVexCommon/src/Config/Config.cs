namespace SolbeVex.Common.Config
{
    using Events;
    using System;

    ///<summary>Entity config mapper interface</summary>
    ///<typeparam name="T">Type of entity</typeparam>
    public interface IConfigMapper<T>
    {
        #region Properties

        ///<summary>Underlying config store</summary>
        IConfigStore Store { get; set; }

        ///<summary>Object representation of config data</summary>
        T Config { get; set; }

        #endregion

        #region Methods

        ///<summary>Acititivate the mapper</summary>
        void Start();

        ///<summary>Deacititivate the mapper</summary>
        void Stop();

        #endregion
    }

    ///<summary>Interface for the configuration store</summary>
    public interface IConfigStore
    {
        #region Events

        ///<summary>Event raised when the store data is changed</summary>
        event EventHandler<BytesEventArgs> Changed;

        #endregion

        #region Methods

        ///<summary>Start the configuration store</summary>
        void Start();

        ///<summary>Stop the configuration store</summary>
        void Stop();

        ///<summary>Update data in store</summary>
        ///<param name="data">Configuration data to use to update store</param>
        void Update(byte[] data);

        #endregion
    }
}
