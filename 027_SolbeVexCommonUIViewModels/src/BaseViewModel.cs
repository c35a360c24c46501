/*
 * Base for view models that send property-change notices and queued actions through a WPF
 * Dispatcher, and pass caught exceptions to an ExceptionHandler. One lock object, disposeLock,
 * guards the disposed flag. Once the object is disposed, DispatchAction queues nothing, and
 * notifications queued earlier are dropped when they run. Derived classes put their cleanup in
 * InternalDispose, which Dispose calls under that lock. They queue UI work through DispatchAction,
 * whose failures go to HandleException.
 */
namespace SolbeVex.Common.UI.ViewModels
{
    #region Directives

    using System;
    using System.Windows.Threading;
    using AppFramework;
    using JetBrains.Annotations;
    using Observer;
    using Utils;

    #endregion

    [Obsolete("Please use PropertyChangedNotifier in lieu of this model"), UsedImplicitly]
    public abstract class BaseViewModel : PropertyChangedNotifier, IDisposable
    {
        #region Fields

        /// <summary>
        /// Shared by Dispose, DispatchAction, HandleException and queued notifications. C# locks
        /// are re-entrant, so code running under it may call those methods on the same thread
        /// without deadlock.
        /// </summary>
        private readonly object disposeLock = new object();

        private bool isDisposed;

        #endregion

        #region Constructors

        protected BaseViewModel(Dispatcher dispatcher, ExceptionHandler exceptionHandler)
        {
            // Both dependencies are required, and a null throws ArgumentNullException naming that
            // argument before any state is set.
            if (dispatcher == null)
            {
                throw new ArgumentNullException("dispatcher");
            }
            if (exceptionHandler == null)
            {
                throw new ArgumentNullException("exceptionHandler");
            }

            isDisposed = false;
            Dispatcher = dispatcher;
            ExceptionHandler = exceptionHandler;
        }

        #endregion

        #region Properties

        protected ExceptionHandler ExceptionHandler { get; private set; }

        protected Dispatcher Dispatcher { get; private set; }

        #endregion

        #region Methods

        public void Dispose()
        {
            // Unlocked early exit for the already-disposed case. The check is repeated under the
            // lock so that two racing callers cannot both run InternalDispose.
            if (isDisposed)
            {
                return;
            }
            lock (disposeLock)
            {
                if (isDisposed)
                {
                    return;
                }

                InternalDispose();

                // Set only after InternalDispose returns, so if it throws, the object stays
                // undisposed and a later Dispose runs the cleanup again.
                isDisposed = true;
            }
        }

        public bool IsDisposed()
        {
            return isDisposed;
        }

        protected virtual void InternalDispose()
        {
        }

        protected virtual void DispatchAction(Action action)
        {
            lock (disposeLock)
            {
                // After Dispose, the action is dropped rather than queued.
                if (Dispatcher == null || isDisposed)
                {
                    return;
                }

                Dispatcher.BeginDispatch
                    (() =>
                    {
                        // The wrapper reports a failing action through HandleException instead of
                        // letting the exception escape into the dispatcher.
                        try
                        {
                            action();
                        }
                        catch (Exception exception)
                        {
                            HandleException(exception);
                        }
                    });
            }
        }

        protected virtual void HandleException(Exception exception)
        {
            lock (disposeLock)
            {
                // Exceptions arriving after Dispose are discarded.
                if (ExceptionHandler == null || isDisposed)
                {
                    return;
                }

                ExceptionHandler.HandleException(exception);
            }
        }

        /// <summary>
        /// The notice is queued on the dispatcher instead of being raised on the calling thread.
        /// The queued lambda rechecks isDisposed under the lock, so a change queued just before
        /// Dispose is dropped. The outer catch covers failures while queuing.
        /// </summary>
        protected override void RaisePropertyChanged(string propertyName)
        {
            try
            {
                DispatchAction(() =>
                {
                    lock (disposeLock)
                    {
                        if (isDisposed)
                        {
                            return;
                        }

                        InternalOnPropertyChanged(propertyName);
                    }
                });
            }
            catch (Exception exception)
            {
                HandleException(exception);
            }
        }

        void InternalOnPropertyChanged(string propertyName)
        {
            // Calls the base implementation directly, because calling RaisePropertyChanged here
            // would hit the override again and queue the notice endlessly.
            base.RaisePropertyChanged(propertyName);
        }

        /// <summary>
        /// For handlers of a source's property changes that meet a name they don't know.
        /// </summary>
        protected static Exception CreateUnrecognizedPropertyException(object sender, string propertyName)
        {
            // Returns the exception rather than throwing it, so the caller decides whether to
            // throw. For example, property Foo on sender X gives "Unrecognized property Foo
            // changed on X", with ParamName set to propertyName.
            return new ArgumentException(string.Format("Unrecognized property {0} changed on {1}", propertyName, sender), "propertyName");
        }

        #endregion
    }
}
