namespace SmConnect
{
	/// <summary>
	/// Pairs the displayed card name with the Id used to pick playback.
	/// </summary>
	public class SoundCardInfo
	{
		/// <summary>
		/// Friendly sound card name as displayed in the operating system.
		/// </summary>
		public string Name { get; set; }

		/// <summary>
		/// Unique identification of the sound card to be used for audio playback.
		/// </summary>
		public string Id { get; set; }
	}
}
