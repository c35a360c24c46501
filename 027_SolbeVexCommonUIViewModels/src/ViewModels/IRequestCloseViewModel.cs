using System;
using System.ComponentModel;
using System.Windows.Input;

namespace SolbeVex.Common.UI.ViewModels
{
    /// <summary>
    /// A view model that can ask the window showing it to close, carries the window's dialog
    /// result and is told through ClosingCommand and ClosedCommand when the window closes.
    /// </summary>
    public interface IRequestCloseViewModel : INotifyPropertyChanged
    {
        event EventHandler CloseRequested;

        bool? DialogResult { get; }

        ICommand ClosingCommand { get; }

        ICommand ClosedCommand { get; }
    }
}
