/*
 * Wraps one Mount for display, exposing flattened values from the mount and from its MediaSource,
 * MediaMultiplexer and MediaRouter. The constructor subscribes to PropertyChanged on all four
 * objects. The handlers translate model property names into this view model's property names so
 * that bindings refresh. Dispose removes the same four subscriptions and drops the mount, after
 * which the getters can no longer be read.
 */
using System;
using System.ComponentModel;
using System.Windows.Media;

using SolbeVex.MediaProxy.UI.Models;
using SolbeVex.Common.Observer;

namespace SolbeVex.MediaProxy.UI.ViewModels
{
	public class MountControlViewModel : PropertyChangedNotifier, IDisposable
	{
		private Mount mount;
		
		public MountControlViewModel(Mount mount)
		{
			// Only the mount itself is checked; its three sub-objects must also be non-null, or
			// subscribing to them fails.
			if (mount == null)
			{
				throw new ArgumentNullException("mount");
			}
			
			this.mount = mount;

			// Subscribe to mount property changes
			this.mount.PropertyChanged += this.OnMountChanged;
			
			// Subscribe to media source property changes
			this.mount.MediaSource.PropertyChanged += this.OnMediaSourceChanged;
			
			// Subscribe to media multiplexer property changes
			this.mount.MediaMultiplexer.PropertyChanged += this.OnMediaMultiplexerChanged;
			
			// Subscribe to media router property changes
			this.mount.MediaRouter.PropertyChanged += this.OnMediaRouterChanged;
		}

		/// <summary>
		/// Detaching from all four models releases their references to this view model.
		/// </summary>
		public void Dispose()
		{
			this.mount.PropertyChanged -= this.OnMountChanged;
			this.mount.MediaSource.PropertyChanged -= this.OnMediaSourceChanged;
			this.mount.MediaMultiplexer.PropertyChanged -= this.OnMediaMultiplexerChanged;
			this.mount.MediaRouter.PropertyChanged -= this.OnMediaRouterChanged;
			
			this.mount = null;
		}
		
		public string MountName
		{
			get
			{
				return this.mount.MountName;
			}
		}
		
		public string SourceServerType
		{
			get
			{
				return this.mount.MediaSource.ServerType;
			}
		}
		
		public string SourceServerEndpointPort
		{
			get
			{
				// Only the endpoint's port is shown, as text; for example, an endpoint on port
				// 8000 yields "8000".
				return this.mount.MediaSource.ServerEndPoint.Port.ToString();
			}
		}
		
		public string SourceContentType
		{
			get
			{
				return this.mount.MediaSource.ContentType;
			}
		}

		public string MultiplexerOutputType
		{
			get
			{
				return this.mount.MediaMultiplexer.OutputType;
			}
		}
		
		public string Status
		{
			get
			{
				return this.mount.Status;
			}
		}

		public bool RouterConnected
		{
			get
			{
				return this.mount.MediaRouter.Connected;
			}
		}
		
		/// <summary>
		/// Green whenever the router is connected, regardless of the source. Otherwise it is yellow
		/// if the source is connected and red if neither is. For example, router down with source
		/// up gives yellow.
		/// </summary>
		public Brush StatusBrush
		{
			get
			{
				if (!this.mount.MediaRouter.Connected)
				{
					if (!this.mount.MediaSource.Connected)
					{
						return Brushes.Red;
					}
					
					return Brushes.Yellow;
				}
				
				return Brushes.Green;
			}
		}

		#region Data access
		
		public Mount GetMount()
		{
			return this.mount;
		}
		
		#endregion
		
		#region Event handler
		
		/// <summary>
		/// Only MountName and Status map to bindable properties, and Online and UpdateTime are
		/// ignored. Any other name throws back into the mount's PropertyChanged raise, so a new
		/// Mount property needs a case here.
		/// </summary>
		private void OnMountChanged(object sender, PropertyChangedEventArgs eventArgs)
		{
			switch (eventArgs.PropertyName)
			{
				case "MountName":
					{
						this.RaisePropertyChanged("MountName");
					}
					break;
				case "Status":
					this.RaisePropertyChanged(eventArgs.PropertyName);
					break;
				case "Online":
				case "UpdateTime":
					break;
				default:
					throw new Exception("Unrecognized " + sender.GetType().Name + " property name provided: " + eventArgs.PropertyName);
			}
		}
		
		/// <summary>
		/// The source's Connected affects only StatusBrush, and ServerEndPoint maps to the port
		/// string. The listed counters are ignored, and an unknown name throws.
		/// </summary>
		private void OnMediaSourceChanged(object sender, PropertyChangedEventArgs eventArgs)
		{
			switch (eventArgs.PropertyName)
			{
				case "ServerType":
					this.RaisePropertyChanged("SourceServerType");
					break;
				case "ServerEndPoint":
					this.RaisePropertyChanged("SourceServerEndpointPort");
					break;
				case "Connected":
					this.RaisePropertyChanged("StatusBrush");
					break;
				case "ContentType":
					this.RaisePropertyChanged("SourceContentType");
					break;
				case "EncoderVersion":
				case "TimeStarted":
				case "BytesRead":
				case "PacketsRead":
					break;
				default:
					throw new Exception("Unrecognized " + sender.GetType().Name + " property name provided: " + eventArgs.PropertyName);
			}
		}
		
		/// <summary>
		/// Only OutputType is displayed; the other listed multiplexer properties are accepted and
		/// ignored.
		/// </summary>
		private void OnMediaMultiplexerChanged(object sender, PropertyChangedEventArgs eventArgs)
		{
			switch (eventArgs.PropertyName)
			{
				case "OutputType":
					this.RaisePropertyChanged("MultiplexerOutputType");
					break;
				case "CuepointType":
				case "AdLookupUrl":
				case "MediaDriftTime":
				case "InternalTime":
				case "MachineDriftTime":
				case "NowPlayingUrl":
				case "CuePointCorrectionDelay":
				case "CuePointsSent":
					break;
				default:
					throw new Exception("Unrecognized " + sender.GetType().Name + " property name provided: " + eventArgs.PropertyName);
			}
		}
		
		/// <summary>
		/// The router's Connected feeds both StatusBrush and RouterConnected, so both notifications
		/// are raised.
		/// </summary>
		private void OnMediaRouterChanged(object sender, PropertyChangedEventArgs eventArgs)
		{
			switch (eventArgs.PropertyName)
			{
				case "Connected":
					this.RaisePropertyChanged("StatusBrush");
					this.RaisePropertyChanged("RouterConnected");
					break;
				case "ServerType":
				case "ServerAddress":
				case "HeartBeat":
				case "ConnectionTime":
				case "BufferPacketCount":
				case "BytesSent":
				case "PacketsSent":
					break;
				default:
					throw new Exception("Unrecognized " + sender.GetType().Name + " property name provided: " + eventArgs.PropertyName);
			}
		}
		
		#endregion
	}
}
