namespace SolbeVex.Common.SysInfo
{
    ///<summary>Interface for Harvest station manager info factory</summary>
    public interface IStationManagerInfoFactory<out T>
    {
        /// <summary>
        /// Builds info for the station manager identified by id.
        /// </summary>
        T Create(System.Guid id);
    }
}
