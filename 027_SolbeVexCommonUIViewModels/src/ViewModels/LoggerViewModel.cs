using System.Collections.ObjectModel;
using SolbeVex.Common.Logging;

namespace SolbeVex.Common.UI.ViewModels
{
    /// <summary>
    /// The log lines a LoggerView shows, in the order they arrived. AddLog is called on the UI
    /// thread.
    /// </summary>
    public class LoggerViewModel
    {
        public LoggerViewModel()
        {
            Logs = new ObservableCollection<LogEvent>();
        }

        public ObservableCollection<LogEvent> Logs { get; private set; }

        public void AddLog(LogEvent logEvent)
        {
            Logs.Add(logEvent);
        }
    }
}
