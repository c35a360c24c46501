/*
 * Wraps an execute delegate and an optional predicate as a WPF ICommand. Execute runs the delegate
 * inside a try block and passes any exception to the ExceptionHandler given at construction.
 * CanExecute asks the predicate. Unlike RelayCommand, this command raises CanExecuteChanged only
 * when NotifyCanExecuteChanged is called.
 */
using System;
using System.Windows.Input;
using SolbeVex.Common.AppFramework;

namespace SolbeVex.Common.UI.Commands
{
    /// <summary>
    /// A command whose delegate's exceptions go to the exception handler instead of the caller.
    /// Its owner tells the bound controls to ask CanExecute again with NotifyCanExecuteChanged.
    /// </summary>
    public class DelegateCommand : ICommand
    {
        private readonly ExceptionHandler exceptionHandler;
        private readonly Predicate<object> canExecute;
        private readonly Action<object> execute;

        public DelegateCommand(ExceptionHandler exceptionHandler, Action<object> execute)
            : this(exceptionHandler, null, execute)
        {
        }

        /// <summary>
        /// canExecute may be null, and CanExecute then accepts every parameter; execute must not be
        /// null.
        /// </summary>
        public DelegateCommand(ExceptionHandler exceptionHandler, Predicate<object> canExecute, Action<object> execute)
        {
            if (execute == null)
            {
                throw new ArgumentNullException("execute");
            }

            this.exceptionHandler = exceptionHandler;
            this.canExecute = canExecute;
            this.execute = execute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return canExecute == null || canExecute(parameter);
        }

        public void Execute(object parameter)
        {
            try
            {
                execute(parameter);
            }
            catch (Exception exception)
            {
                // The exception stops here, so Execute returns normally to the control that
                // invoked it.
                exceptionHandler.HandleException(exception);
            }
        }

        public void NotifyCanExecuteChanged()
        {
            // Copying the delegate first means a handler removed between the check and the call
            // leaves no null to invoke.
            var handler = CanExecuteChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }
}
