using System;
using System.Windows.Threading;
using SolbeVex.Common.Initialization;
using SolbeVex.Common.Logging.Logger;
using SolbeVex.Common.UI.Utils;

namespace SolbeVex.Common.UI.ApplicationControl
{
    /// <summary>
    /// Base of the objects that join a client add-in's models and services to its view models.
    /// View models are bound to the UI, so their changes go through UiDispatcher, which the add-in
    /// sets to its UI thread's dispatcher before it creates any mediator.
    /// </summary>
    public abstract class BaseMediator
    {
        public static Dispatcher UiDispatcher { get; set; }

        public virtual ILogger Logger { get; set; }

        /// <summary>
        /// Checks that every [RequiredProperty] has been set.
        /// </summary>
        public virtual void Initialize()
        {
            InitializationCheck.DependenciesSet(this);
        }

        /// <summary>
        /// Runs the action on the UI thread and waits for it.
        /// </summary>
        protected void DispatchOnUiThreadSync(Action action)
        {
            UiDispatcher.Dispatch(action);
        }

        /// <summary>
        /// Queues the action on the UI thread.
        /// </summary>
        protected void DispatchOnUiThreadAsync(Action action)
        {
            UiDispatcher.BeginDispatch(action);
        }
    }
}
