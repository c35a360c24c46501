/*
 * Base for view models that can ask their view to close and can take part in the view's closing.
 * ClosingCommand and ClosedCommand raise Closing and Closed on the calling thread. CloseCommand
 * and OnCloseRequested raise CloseRequested through the dispatcher, so that request is dropped
 * once the object is disposed. DialogResult is a three-state value whose changes are notified like
 * any other property.
 */
namespace SolbeVex.Common.UI.ViewModels
{
    #region Directives

    using System;
    using System.ComponentModel;
    using System.Windows.Input;
    using System.Windows.Threading;
    using AppFramework;
    using Commands;
    using JetBrains.Annotations;

    #endregion

    [UsedImplicitly]
    public abstract class RequestCloseBaseViewModel : BaseViewModel, IRequestCloseViewModel
    {
        #region Fields

        bool? dialogResult;

        #endregion

        #region Constructors

        protected RequestCloseBaseViewModel(Dispatcher dispatcher, ExceptionHandler exceptionHandler)
            : base(dispatcher, exceptionHandler)
        {
            // The commands are created once here and are given the ExceptionHandler from the base
            // class.
            CloseCommand = new DelegateCommand(ExceptionHandler, OnCloseCommand);
            ClosingCommand = new DelegateCommand(ExceptionHandler, OnClosingCommand);
            ClosedCommand = new DelegateCommand(ExceptionHandler, OnClosedCommand);
        }

        #endregion

        #region Events

        public event EventHandler CloseRequested;
        public event CancelEventHandler Closing;
        public event EventHandler Closed;

        #endregion

        #region Properties

        public ICommand CloseCommand { get; private set; }
        public ICommand ClosingCommand { get; private set; }
        public ICommand ClosedCommand { get; private set; }

        public bool? DialogResult
        {
            get
            {
                return dialogResult;
            }
            set
            {
                // Nullable comparison treats null as equal to null, so setting null twice raises
                // nothing.
                if (dialogResult == value)
                {
                    return;
                }

                dialogResult = value;
                RaisePropertyChanged("DialogResult");
            }

        }

        #endregion

        #region Methods

        protected virtual void OnClosing(CancelEventArgs iEventArgs)
        {
            // Copying the delegate first means that a handler removed on another thread between
            // the check and the call cannot cause a null invocation.
            var handler = Closing;
            if (handler != null)
            {
                handler(this, iEventArgs);
            }
        }

        protected virtual void OnClosed()
        {
            var handler = Closed;
            if (handler != null)
            {
                handler(this, new EventArgs());
            }
        }

        protected virtual void OnCloseRequested()
        {
            DispatchAction(() =>
            {
                var handler = CloseRequested;
                if (handler != null)
                {
                    // Handlers receive null EventArgs, not EventArgs.Empty.
                    handler(this, null);
                }
            });
        }

        void OnCloseCommand(object iParameter)
        {
            OnCloseRequested();
        }

        void OnClosingCommand(object iParameter)
        {
            // The parameter must be a CancelEventArgs or null, and any other type throws
            // InvalidCastException here.
            OnClosing((CancelEventArgs)iParameter);
        }

        void OnClosedCommand(object iParameter)
        {
            OnClosed();
        }

        #endregion
    }
}
