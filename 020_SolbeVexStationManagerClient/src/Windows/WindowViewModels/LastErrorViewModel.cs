namespace SolbeVex.StationManagerClient.Windows.WindowViewModels
{
	using System;
	using SolbeVex.Common.UI.WindowControl;

	/// <summary>
	/// The View-Model for the LastError window. The LastError window is used to show errors that happen during
	/// application shutdown and can't be reported any other way (typically through logging, since logging is the
	/// very last action taken by the application.
	/// </summary>
	public class LastErrorViewModel : BaseWindowViewModel
    {
		/// <summary>
		/// The message is kept as given; it is never changed after construction.
		/// </summary>
		public LastErrorViewModel(string errorMessage)
        {
			ErrorMessage = errorMessage;
        }

		public String ErrorMessage { get; private set; }
    }
}
