using System.Windows.Controls;

namespace SolbeVex.Common.UI.WindowControl
{
    /// <summary>
    /// A UserControl whose DataContext is its view model, typed. XAML cannot name a generic base,
    /// so views derive from a non-generic subclass of it.
    /// </summary>
    public class UserControlWithTypedViewModel<T> : UserControl where T : class
    {
        public T ViewModel
        {
            get { return DataContext as T; }
            set { DataContext = value; }
        }
    }
}
