/*
 * Abstract base for service wrappers: Initialize runs InitializationCheck.DependenciesSet on the
 * wrapper, then stores the settings factory and instance id for subclasses, which also supply
 * Dispose.
 */
using System;

using SolbeVex.Common.Initialization;
using SolbeVex.Common.Logging.Logger;
using SolbeVex.Common.Threading;

namespace SmConnect.ServiceWrappers
{
    public abstract class BaseServiceWrapper : IServiceWrapper
    {
        #region Members

        protected WcfSettingsFactory wcfSettingsFactory;

        protected TimeoutLock sync = new TimeoutLock();

        #endregion

        #region Properties

        public Guid InstanceId { get; protected set; }

        /// <summary>
        /// RequiredProperty marks Logger for the dependency check that Initialize runs first.
        /// </summary>
        [RequiredProperty]
        public ILogger Logger { get; set; }

        #endregion

        #region Interface IServiceWrapper

        public abstract void Dispose();

        public virtual void Initialize(WcfSettingsFactory wcfSettingsFactory, Guid instanceId)
        {
            InitializationCheck.DependenciesSet(this);

            this.wcfSettingsFactory = wcfSettingsFactory;
            InstanceId = instanceId;
        }

        #endregion
    }
}
