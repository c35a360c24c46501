/*
 * Represents an audio output device that places a freshly created instance of its filter into a
 * graph under a fixed name. Removal from a graph does nothing, and equality is by Id.
 */
using System;
using System.Runtime.InteropServices.ComTypes;
using DirectShowLib;
using MediaCommon;
using MediaCore;
using MediaCore.Graphs;
using SolbeVex.Common.Logging;
using Logger = SolbeVex.Common.Logging.Logger;

namespace MediaCore.Devices.Audio
{
  public class AudioPlaybackDevice : Device, IAudioPlaybackDevice
  {
    internal AudioPlaybackDevice(Logger.ILogger logger, IMoniker deviceMon, string name, string id) 
			: base(logger, deviceMon, name, id)
    {
    }

		#region IDevice Members

		/// <summary>
		/// A new filter is created on every call, and a failing AddFilter HRESULT throws, so the
		/// caller only receives a filter that was added to the graph.
		/// </summary>
		public override IBaseFilter AddToGraph(GraphBase graph)
		{
			var filter = CreateNewFilter();
			var result = graph.GraphBuilder.AddFilter(filter, "Audio Playback Device");
			DsError.ThrowExceptionForHR(result);
			return filter;
		}

		public override void RemoveFromGraph(GraphBase graph)
		{
		}

		#endregion

		#region IEquatable<AudioPlaybackDevice> Members

		public bool Equals(AudioPlaybackDevice other)
		{
			if (other == null)
				return false;

			if (this == other)
				return true;

			return Id == other.Id;
		}

		#endregion
	}
}
