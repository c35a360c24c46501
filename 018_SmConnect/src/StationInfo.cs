namespace SmConnect
{
	/// <summary>
	/// Contains station data needed by clients. Note that some clients
	/// are exposed to general business information and thus, access to
	/// sensitive information including passwords should be filtered as
	/// the client will receive such information in the packet.
	/// </summary>
	public class StationInfo
	{
		/// <summary>
		/// Holds no password, in line with the filtering rule above.
		/// </summary>
		public string Name { get; set; }
		public bool Active { get; set; }
	}
}
