using System;

namespace SolbeVex.MediaEncoder.Graphs.EncoderTrack
{
	/// <summary>
	/// Raised in the GraphEncoder class when
	/// the Audio/Video device selected for the connection
	/// is not found.
	/// </summary>
	public class MissingDeviceException : Exception
	{
		#region Constructor
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="trackType">
		/// Type of track that misses the audio/video source device.
		/// </param>
		/// <param name="trackId">
		/// ID of the track.
		/// </param>
		public MissingDeviceException(string trackType, 
			int trackId) : base(string.Format("Missing {0} for track {1}.",
			trackType, trackId))
		{}
		#endregion
	}
}
