/*
 * Holds a station's name, its list of mounts and its cue-point delay. The mount counts read as 0
 * when Mounts is null.
 */
namespace SmConnect
{
	#region

	using System;
	using System.Collections.Generic;
	using System.Linq;

	#endregion

	public class StationStatus
	{
		public string                   Name           { get; set; }
		public List<MountInfo>			Mounts         { get; set; }
		public TimeSpan                 CuepointDelay  { get; set; }

		public int TotalMounts
		{
			get
			{
				return Mounts != null
					? Mounts.Count
					: 0;
			}
		}

		public int StreamingMounts
		{
			get
			{
				// Example: for three mounts, two of them streaming, TotalMounts is 3 and
				// StreamingMounts is 2.
				return Mounts != null
					? Mounts.Count(m => m.Streaming)
					: 0;
			}
		}
	}
}
