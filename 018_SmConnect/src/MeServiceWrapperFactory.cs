/*
 * Picks the ME service wrapper class for a version and passes that version to its constructor. A
 * null version throws; Logger must be set before Create, which logs through it.
 */
using SmConnect.ServiceWrappers;

namespace SmConnect
{
    public class MeServiceWrapperFactory
    {
        #region Properties

        public SolbeVex.Common.Logging.Logger.ILogger Logger { get; set; }

        #endregion

        #region Private Methods

        private IMeServiceWrapper CreateMeServiceWrapper423(System.Version version)
        {
            return new MeServiceWrapper423(version);
        }

        private IMeServiceWrapper CreateMeServiceWrapper430(System.Version version)
        {
            return new MeServiceWrapper430(version);
        }

        private IMeServiceWrapper CreateMeServiceWrapper441(System.Version version)
        {
            return new MeServiceWrapper441(version);
        }

        #endregion

        #region Public Methods

        public IMeServiceWrapper Create(System.Version version)
        {
            if (version == null)
                throw new System.Exception("Version is empty");

            Logger.LogMessage("Creating service for ME ver {0}", version);

            // Below 4.3.0 gets 423, 4.3.0 up to below 4.4.1 gets 430, the rest 441; e.g. 4.4.0
            // gets 430. A two-part 4.3 has an undefined build that compares lower than 0, so it
            // gets 423.
            if (version < new System.Version(4, 3, 0))
                return CreateMeServiceWrapper423(version);

            if (version < new System.Version(4, 4, 1))
                return CreateMeServiceWrapper430(version);

            return CreateMeServiceWrapper441(version);
        }

        #endregion

    }
}
