using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Threading;
using MediaCommon.Audio;
using MediaCommon.Streamer;
using MediaCore.Devices.Audio;
using MediaCore.Devices.Video;
using StationManagerCommonLibs;
using StationManagerCommonLibs.Services;
using SolbeVex.Common.Events;
using SolbeVex.Common.Logging;
using SolbeVex.Common.Logging.Logger;
using SolbeVex.Common.Observer;
using SolbeVex.MediaEncoder.Audio;
using SolbeVex.MediaEncoder.Config;
using SolbeVex.MediaEncoder.Config.Local;
using SolbeVex.MediaEncoder.Config.Provisioning;
using SolbeVex.MediaEncoder.Graphs;
using SolbeVex.MediaEncoder.Graphs.EncoderTrack;
using IDevice = MediaCore.Devices.IDevice;

namespace SolbeVex.MediaEncoder.Core
{
	/// <summary>
	/// This class represents a mount point within the encoder
	/// </summary>
	/// <remarks>
	/// This class represents an encoding session within the encoder. 
	/// It is identified by a name which is also called the Mount Point, 
	/// an encoder can be configured to simultaneously stream several encoding sessions 
	/// having the audio and/or the video inputs coming from the same or different device.
	/// </remarks>
	public class MountPoint : IDisposable
	{
		#region Public Delegates

		/// <summary>
		/// Event handler delegate which is triggered when 
		/// properties of the current mount have been changed
		/// </summary>
		/// <param name="mount">
		/// Current mount that has been raising the event
		/// </param>
		public delegate void MountModifiedEventHandler(MountPoint mount);

		#endregion

		#region Public Events

		/// <summary>
		/// Occurs when the mount has been changed
		/// </summary>
		public event MountModifiedEventHandler OnMountModified = (mount) => { };

		#endregion

		#region Private Constants and Readonly Variables

		/// <summary>
		/// Delay to wait before rebuilding the graph after a configuration change
		/// </summary>
		private static readonly TimeSpan QUICK_DELAY = TimeSpan.FromSeconds(1);

		/// <summary>
		/// Grace period to wait before rebuilding the graph after a failure or a stop
		/// </summary>
		private static readonly TimeSpan LONG_DELAY = TimeSpan.FromSeconds(5);

		/// <summary>
		/// Used to translate an audio level status to the ticker status format
		/// </summary>
		private static readonly Dictionary<AudioLevelStatus, string> audioLevelStatusLookup = new Dictionary<AudioLevelStatus, string>
		{
			{ AudioLevelStatus.Unknown, string.Empty },
			{ AudioLevelStatus.OnAir, "onair" },
			{ AudioLevelStatus.LowLevel, "lowlevel" },
			{ AudioLevelStatus.Clipping, "clipping" },
			{ AudioLevelStatus.DeadAir, "deadair" }
		};

		/// <summary>
		/// Static, so this lock is shared by every mount point: one mount's rebuild or update block
		/// holds up all the others.
		/// </summary>
		private static readonly object syncRoot = new object();

		#endregion

		#region Constructor
		/// <summary>
		/// Initializes a new instance of the <see cref="MountPoint"/> class.
		/// </summary>
		/// <param name="name">The name.</param>
		/// <param name="stationManagerSettings">The station manager settings.</param>
		public MountPoint(string name, IStationManagerSettings stationManagerSettings)
		{
			VolumeNormalization = new VolumeNormalization();
			VolumeNormalization.GainChanged += OnGainChanged;

			AudioLevelDetector = new AudioLevelDetector();
			AudioLevelDetector.PropertyChanged += AudioLevelDetectorPropertyChanged;

			AudioLevelInjector = new AudioLevelInjector { MountName = name, StationManagerSettings = stationManagerSettings };

			Tracks = new ObservableCollection<TrackConfig>();
			Tracks.CollectionChanged += TracksChanged;
			
			// A one-shot timer; each restart request pushes the pending rebuild back, so a burst
			// of changes leads to a single rebuild.
			rebuildGraphTimer = new Timer(o => RebuildGraph());

			Name = name;
		}
		#endregion

		#region Private Properties/Fields
		private ILogger logger;
		private string description;
		private bool isModified;
		private AudioLevelStatus audioStatus;
		private StreamConfig streamConfig;
		private IAudioCaptureDevice audioDevice;
		private IVideoCaptureDevice videoDevice;

		private readonly Timer rebuildGraphTimer;
		private bool disposed = false;

		private EncoderGraph encoderGraph;

		#endregion

		#region Private Methods

		/// <summary>
		/// Called when audio level detection status has changed.
		/// Sends a notification to connected client with the new state
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="propertyChangedEventArgs"></param>
		private void AudioLevelDetectorPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
		{
			if (propertyChangedEventArgs.PropertyName != "Status")
				return;

			try
			{
				Logger.LogMessage("Audio level status change detected. New status: {0}", AudioLevelDetector.Status);

				// Always Send this notification
				var statusString = audioLevelStatusLookup[AudioLevelDetector.Status];

				NotificationDispatcher.SendNotification("mountstatus",
				                "warning",
				                string.Empty, string.Empty,
				                Name,
				                null,
				                new KeyValuePair<string, string>("status", statusString));
				AudioStatus = AudioLevelDetector.Status;
			}
			catch (Exception ex)
			{
				Logger.LogMessage("Failed reporting audio level status change", LogMessageType.Error, ex);
			}
		}

		/// <summary>
		/// Called when a track has been added or removed.
		/// </summary>
		/// <param name="sender">
		/// The sender.
		/// </param>
		/// <param name="e">
		/// The e.
		/// </param>
		private void TracksChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			// Remove and Replace give OldItems, and Add and Replace give NewItems. A Reset action
			// has neither and only schedules a restart.
			if (e.Action == NotifyCollectionChangedAction.Remove || e.Action == NotifyCollectionChangedAction.Replace)
			{
				foreach (var removedItem in e.OldItems)
				{
					Logger.LogMessage("Removing Track: {0}", GetTrackInfo(removedItem as TrackConfig));
				}
			}

			if (e.Action == NotifyCollectionChangedAction.Add || e.Action == NotifyCollectionChangedAction.Replace)
			{
				foreach (var addedItem in e.NewItems)
				{
					Logger.LogMessage("Adding Track: {0}", GetTrackInfo(addedItem as TrackConfig));
				}
			}

			QuickGraphRestart();
			RaiseMountModified();
		}

		/// <summary>
		/// Called when audio gain has changed.
		/// </summary>
		/// <param name="sender">
		/// The sender.
		/// </param>
		/// <param name="e">
		/// The e.
		/// </param>
		private void OnGainChanged(object sender, EventArgs<double> e)
		{
			// The lock keeps the graph from being disposed or swapped between the null check and
			// SetGain.
			lock (syncRoot)
			{
				if (encoderGraph == null) return;
				encoderGraph.SetGain(e.EventData);
			}
		}

		/// <summary>
		/// Builds a description of a track configuration.
		/// </summary>
		/// <param name="track">The track configuration.</param>
		/// <returns> Info of a Track - </returns>
		private string GetTrackInfo(TrackConfig track)
		{
			var sb = new System.Text.StringBuilder();
			sb.AppendFormat("Id: {0}, Codec: {1}, Bitrate: {2}, ", track.TrackNumber, track.Codec, track.Bitrate);

			if (track is AudioTrackConfig)
			{
				var aConfig = track as AudioTrackConfig;
				sb.AppendFormat("Channels: {0}, Sampling: {1}", aConfig.Channels, aConfig.Sampling);
			}
			else if (track is VideoTrackConfig)
			{
				var vConfig = track as VideoTrackConfig;
				sb.AppendFormat("Width: {0}, Height: {1}, FrameRate: {2}, KeyFrameInterval: {3}",
					vConfig.Width, vConfig.Height, vConfig.FrameRate, vConfig.KeyFrameInterval);
			}

			return sb.ToString();
		}

		/// <summary>
		/// QuickRestarting the GraphRestart - Call RebuildGraph after x seconds
		/// </summary>
		private void QuickGraphRestart()
		{
            try
            {
                Logger.LogMessage("Encoding graph requires restart - waiting {0} seconds", QUICK_DELAY.TotalSeconds);
                // A period of -1 ms means the rebuild runs once after the delay.
                rebuildGraphTimer.Change(QUICK_DELAY, TimeSpan.FromMilliseconds(-1));
            }
            catch (ObjectDisposedException)
            {
                // Let's ignore if the timer object has been disposed already.
            }
		}

		/// <summary>
		/// LogRestarting the GraphRestart - Call RebuildGraph after x seconds
		/// </summary>
		private void LongGraphRestart()
		{
            try
            {
                Logger.LogMessage("Encoding graph requires restart - waiting {0} seconds", LONG_DELAY.TotalSeconds);
                rebuildGraphTimer.Change(LONG_DELAY, TimeSpan.FromMilliseconds(-1));
            }
            catch (ObjectDisposedException)
            {
                // Let's ignore if the timer object has been disposed already.
            }
		}

		/// <summary>
		/// Core method to rebuild all encoder components.
		/// </summary>
		private void RebuildGraph()
		{
			lock (syncRoot)
			{
				// Runs on a timer thread while holding the shared lock.
				Thread.Sleep(100);

				if (disposed)
					return;

				try
				{
					Logger.LogMessage("Disposing existing encoding graph");
					// The old graph is always torn down first, even if the new one then fails to
					// build.
					DisposeGraph();

					#region Create the encoderGraph
					Logger.LogMessage("Building new encoding graph");
					// Volume filter enablement is read at build time, so toggling normalization
					// needs a rebuild to take effect.
					encoderGraph = new EncoderGraph()
					               {
								TrackFactory = new TrackFactory(),
								Name = Name,
								LocalConfig = LocalConfig,
								IsVolumeFilterEnabled = VolumeNormalization.Enabled,
						          ToneDetectionConfig = ToneDetectionConfig
					               };
					encoderGraph.Logger = Logger.GetLogger(encoderGraph);
					#endregion

					#region Wire up events
					// These handlers are removed in DisposeGraph; the three lists must stay
					// matched or old graphs keep calling into this mount.
					encoderGraph.RestartRequired += GraphRestartRequired;
					encoderGraph.Stopped += OnEncoderGraphStopped;
					encoderGraph.StatusChanged += OnEncoderGraphStatusChanged;
					#endregion

					#region AudioDevice
					encoderGraph.AudioDevice = AudioDevice;
					#endregion

					#region VideoDevice
					encoderGraph.VideoDevice = VideoDevice;
					#endregion

					Logger.LogMessage("Initializing encoding graph");
					encoderGraph.Initialize(Tracks, StreamConfig);

					Logger.LogMessage("Starting encoding graph");
					encoderGraph.Start();
					Logger.LogMessage("Encoding graph started");

					ErrorOccured = false;
				}
				catch (Exception exc)
				{
					ErrorOccured = true;
					ConnectionStatus = ConnectionStatus.Disconnected;
					AudioStatus = AudioLevelStatus.Unknown;
					IsStreaming = false;

					Logger.LogMessage("Failed building encoding graph", LogMessageType.Error, exc);

					// A failure schedules another try after LONG_DELAY, so the rebuild repeats
					// until it succeeds or the mount is disposed.
					LongGraphRestart();
					RaiseMountModified();
				}
			}
		}

		/// <summary>
		/// Called when audio sample is received.
		/// </summary>
		/// <param name="sender">
		/// The sender.
		/// </param>
		/// <param name="e">
		/// The e.
		/// </param>
		private void OnAudioSample(object sender, MediaCommon.Events.SampleEventArgs<AudioFormat> e)
		{
			// All three consumers run in turn on the device's sample thread.
			VolumeNormalization.OnAudioSample(this, e);
			AudioLevelDetector.OnAudioSample(this, e);
			AudioLevelInjector.OnAudioSample(this, e);
		}

		#region EncoderGraph Events
		/// <summary>
		/// When a graph has stopped... request it to restart
		/// </summary>
		/// <param name="sender">
		/// The sender.
		/// </param>
		/// <param name="e">
		/// The e.
		/// </param>
		private void OnEncoderGraphStopped(object sender, EventArgs e)
		{
			LongGraphRestart();
		}

		/// <summary>
		/// When the graph status has changed, raise a mount modified event
		/// </summary>
		/// <param name="sender">
		/// The sender.
		/// </param>
		/// <param name="e">
		/// The e.
		/// </param>
		private void OnEncoderGraphStatusChanged(object sender, EventArgs e)
		{
			// Reads the sender, and ignores late events from a graph that is no longer current.
			var graph = sender as EncoderGraph;
			if (graph == null || graph != encoderGraph)
				return;

			ConnectionStatus = graph.ConnectionStatus;
			IsStreaming = graph.IsStreaming;
			RaiseMountModified();
		}

		/// <summary>
		/// Called when restart is required.
		/// </summary>
		/// <param name="sender">
		/// The sender.
		/// </param>
		/// <param name="args">
		/// The args.
		/// </param>
		private void GraphRestartRequired(object sender, EventArgs args)
		{
			LongGraphRestart();
		}

		/// <summary>
		/// Disposes the graph.
		/// </summary>
		private void DisposeGraph()
		{
			lock (syncRoot)
			{
				if (encoderGraph != null)
				{
					encoderGraph.RestartRequired -= GraphRestartRequired;
					encoderGraph.Stopped -= OnEncoderGraphStopped;
					encoderGraph.StatusChanged -= OnEncoderGraphStatusChanged;
					encoderGraph.Dispose();
				}

				encoderGraph = null;
			}

			// These setters run outside the lock, and RebuildGraph calls this while it already
			// holds the lock.
			ConnectionStatus = ConnectionStatus.Disconnected;
			AudioStatus = AudioLevelStatus.Unknown;
			IsStreaming = false;
			RaiseMountModified();
		}

		#endregion

		/// <summary>
		/// Returns a friendly string for a device description
		/// </summary>
		/// <param name="device">
		/// An object implementing the IDevice interface
		/// </param>
		/// <returns>
		/// A string (\"Device Name\" (Device ID)) for the
		/// given device
		/// </returns>
		private String GetDeviceDescription(IDevice device)
		{
			if (device == null) return "\"No Device\"";
			return String.Format("\"{0}\" ( {1} )", device.Name, device.Id);
		}

		/// <summary>
		/// Raises an event if the current properties 
		/// of the mount have been changed
		/// </summary>
		private void RaiseMountModified()
		{
			// Inside an update block the notification is deferred, and EndUpdate raises it once.
			if (IsUpdating)
				isModified = true;
			else
				OnMountModified(this);
		}

		#endregion

		#region Public Members

		/// <summary>
		/// Gets the notification dispatcher.
		/// </summary>
		/// <value>The notification dispatcher.</value>
		public NotificationDispatcher NotificationDispatcher { get; set; }

		/// <summary>
		/// Gets the volume normalization configurator instance
		/// </summary>
		public VolumeNormalization VolumeNormalization { get; private set; }
		
		/// <summary>
		/// Gets the tone detection configuration
		/// </summary>
		public ToneDetectionConfiguration ToneDetectionConfig { get; set; }

		/// <summary>
		/// Gets/Sets the current audio status
		/// </summary>
		public AudioLevelStatus AudioStatus
		{
			get { return audioStatus; }
			set
			{
				if (audioStatus == value) return;
				audioStatus = value;
				RaiseMountModified();
			}
		}

		/// <summary>
		/// Gets if an error occurred while streaming
		/// </summary>
		public bool ErrorOccured { get; private set; }

		/// <summary>
		/// Gets the connection status.
		/// </summary>
		/// <value>The connection status.</value>
		public ConnectionStatus ConnectionStatus { get; private set; }

		/// <summary>
		/// Gets whether the encoding graph is active or not
		/// </summary>
		public bool IsStreaming { get; private set; }

		/// <summary>
		/// Gets/Sets the logger for this instance
		/// </summary>
		public ILogger Logger
		{
			get { return logger; }
			set
			{
				logger = value;
				// Name must already be set, which the constructor guarantees. Assigning null
				// throws.
				logger.Context["Mount"] = Name;
				VolumeNormalization.Logger = logger.GetLogger(VolumeNormalization);
			}
		}

		/// <summary>
		/// Gets the encoder's mount name
		/// </summary>
		public string Name { get; private set; }

		/// <summary>
		/// Gets/Sets the mount description
		/// </summary>
		public string Description
		{
			get { return description; }
			set
			{
				if (description == value)
					return;

				Logger.LogMessage("Applying new Description. Old: {0}, New: {1}", description, value);
				description = value;
			}
		}

		/// <summary>
		/// Gets/Sets the video device source
		/// </summary>
		public IVideoCaptureDevice VideoDevice
		{
			get { return videoDevice; }
			set
			{
				if (videoDevice == value)
					return;

				Logger.LogMessage("Applying new Video Device. Old: {0}, New: {1}", GetDeviceDescription(videoDevice),
								   GetDeviceDescription(value));

				videoDevice = value;
				QuickGraphRestart();
				RaiseMountModified();
			}
		}

		/// <summary>
		/// Gets/Sets the audio device source
		/// </summary>
		public IAudioCaptureDevice AudioDevice
		{
			get { return audioDevice; }
			set
			{
				if (audioDevice == value)
					return;

				Logger.LogMessage("Applying new Audio Device. Old: {0} New: {1}", GetDeviceDescription(audioDevice),
								   GetDeviceDescription(value));

				// The handler is detached from the old device first so that samples from it stop
				// reaching this mount.
				if (audioDevice != null)
					audioDevice.SampleReceived -= OnAudioSample;

				audioDevice = value;

				if (audioDevice != null)
				{
					try
					{
						audioDevice.SampleReceived += OnAudioSample;
					}
					catch (Exception e)
					{
						Logger.LogMessage("Cannot start audio device :{0} {1}", LogMessageType.Error, e, audioDevice.Name, audioDevice.Id);
						// MountControl failure : switch "no audio device" on
						audioDevice = null;
					}
				}

				// Loudness history from the old device no longer applies, so the analysis starts
				// over.
				VolumeNormalization.Reset();
				QuickGraphRestart();
				RaiseMountModified();
			}
		}

		/// <summary>
		/// Gets the collection of encoding track configurations
		/// for this mount point
		/// </summary>
		public ObservableCollection<TrackConfig> Tracks { get; private set; }

		/// <summary>
		/// Gets/Sets the streaming and servers configuration
		/// </summary>
		public StreamConfig StreamConfig
		{
			get { return streamConfig; }
			set
			{
				if (streamConfig == value)
					return;

				Logger.LogMessage("Applying new StreamConfig. Old: {0}, New: {1}", streamConfig, value);
				streamConfig = value;
				// No mount-modified event is raised here, unlike the device setters.
				QuickGraphRestart();
			}
		}

		/// <summary>
		/// Gets the audio level injector.
		/// </summary>
		public AudioLevelInjector AudioLevelInjector { get; private set; }

		/// <summary>
		/// Gets the audio level detector instance
		/// </summary>
		public AudioLevelDetector AudioLevelDetector { get; private set; }

		/// <summary>
		/// Gets/Sets whether we are currently updating the mount or not
		/// </summary>
		/// <remarks>
		/// It is highly recommended to put updates in a
		/// BeginUpdate/EndUpdate block instead of 
		/// modifying directly the properties of the
		/// mount.
		/// Otherwise the OnMountModified event will be
		/// raised for every property change.
		/// </remarks>
		public bool IsUpdating { get; private set; }

		/// <summary>
		/// Gets the local config.
		/// </summary>
		public ILocalConfig LocalConfig { get; set; }

		/// <summary>
		/// Starts transaction updates. After calling BeginUpdate, one can safely
		/// modify any property of this instance.
		/// After modifications are made, all changes need to be commited by calling EndUpdate.
		/// </summary>
		public void BeginUpdate()
		{
			// Holds the shared lock until EndUpdate, so BeginUpdate and EndUpdate must be called
			// on the same thread and always paired; otherwise every mount's rebuild is blocked.
			System.Threading.Monitor.Enter(syncRoot);
			IsUpdating = true;
		}

		/// <summary>
		/// Ends transaction updates. If modifications have been made,
		/// the application will be notified via the OnMountModified event.
		/// </summary>
		public void EndUpdate()
		{
			// The lock is released before IsUpdating is cleared, and the deferred event is raised
			// outside the lock.
			System.Threading.Monitor.Exit(syncRoot);
			IsUpdating = false;

			if (!isModified) return;

			RaiseMountModified();
			isModified = false;
		}

		#endregion

		#region Implementation of IDisposable

		/// <summary>
		/// IDisposable interface
		/// </summary>
		public void Dispose()
		{
			if (disposed)
				return;

			disposed = true;
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Dispose member
		/// </summary>
		protected void Dispose(bool disposing)
		{
			// The timer is stopped before the graph is disposed, so a rebuild scheduled for later
			// does not start during teardown.
			if (audioDevice != null)
				audioDevice.SampleReceived -= OnAudioSample;

			VolumeNormalization.Dispose();
			rebuildGraphTimer.Change(-1, -1);
			rebuildGraphTimer.Dispose();
			DisposeGraph();
		}
		#endregion
	}
}
