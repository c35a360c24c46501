/*
 * Pulls a live media stream from a protocol object on a background thread, cuts it into frames
 * according to the content type, and hands frames, codec headers and metadata to subscribers
 * through events. SetStream supplies the protocol and content type, Start arms a watchdog and
 * launches the thread, and the thread runs one format loop (MPEG audio, ADTS AAC, MMS/ASF, RTMP or
 * FLV) while the volatile running flag stays set. Stop clears that flag, waits for the thread,
 * aborts it after StopTimeout, and closes the optional input dump. Every frame passed through
 * FireMediaFrameReceived pushes the 15-second watchdog back, and if the watchdog expires its
 * callback calls Stop.
 */
using System;
using System.Collections;
using System.Threading;

using SolbeVex.Common;
using SolbeVex.Common.Collections;
using SolbeVex.Common.IO;
using SolbeVex.Common.Logging;
using SolbeVex.Common.Threading;
using SolbeVex.MediaProxy.Buffers;
using SolbeVex.MediaProxy.Format;
using Logger = SolbeVex.Common.Logging.Logger;


namespace SolbeVex.MediaProxy.Processors
{
	public class MediaProcessor
	{
		/// <summary>
		/// Seconds without a delivered frame before the watchdog stops the processor; it is
		/// multiplied by 1000 wherever the timer is armed, giving 15000 ms.
		/// </summary>
		private const int watchdogTimeout = 15;
		private readonly Timer watchdogTimer;
		private ContentType contentType;
		private BinWriter inputBin;
		/// <summary>
		/// Volatile because the processing thread polls it in its loop while Start, Stop and the
		/// watchdog timer write it from other threads.
		/// </summary>
		private volatile bool isRunning;
		private Thread mediaProcessorThread;
		private string name;
		/// <summary>
		/// Counts only frames passed to OnMediaFrameReceived; header frames delivered through the
		/// header events are not counted. It is incremented with Interlocked on the processing
		/// thread and reset to zero in Start.
		/// </summary>
		private long packetsRead;
		private Protocol protocol;

		public MediaProcessor()
		{
			// The single-argument Timer constructor leaves due time and period infinite, so the
			// watchdog does nothing until Start or a frame calls Change.
			watchdogTimer = new Timer(Watchdog);
		}

		public string Name
		{
			get { return name; }
			set { name = value; }
		}

		public ContentType ContentType
		{
			get { return contentType; }
		}

		public long BytesRead
		{
			get
			{
				// Zero when no stream has been set yet.
				if (protocol != null)
					return protocol.BytesRead;
				return 0;
			}
		}

		public long PacketsRead
		{
			get { return packetsRead; }
		}

		public bool HasAudio { get; private set; }

		public bool HasVideo { get; private set; }

		public bool DumpInput { get; set; }

		public bool HasMetaData { get; private set; }

		public bool IsRunning
		{
			get { return isRunning; }
			// Raises OnModified only when the value actually changes, so repeated writes of the
			// same value stay silent.
			private set
			{
				if (isRunning != value)
				{
					isRunning = value;
					OnModified();
				}
			}
		}

		/// <summary>
		/// Must be assigned before SetStream, Start or Stop log anything, since every log call here
		/// uses it without a null check.
		/// </summary>
		public Logger.ILogger Logger { get; set; }

		/// <summary>
		/// Passed to Thread.Join in Stop; at its default of zero, Join does not wait, so a thread
		/// still inside a blocking read is aborted at once.
		/// </summary>
		public TimeSpan StopTimeout { get; set; }

		/// <summary>
		/// Each event starts with an empty delegate so it can be invoked without a null check when
		/// nobody has subscribed.
		/// </summary>
		public event Action OnModified = delegate { };
		public event Action<IMediaFrame> OnMediaFrameReceived = delegate { };
		public event Action<StreamEvent> OnMetaDataReceived = delegate { };
		public event Action<IAudioFrame> OnAudioHeaderReceived = delegate { };
		public event Action<IVideoFrame> OnVideoHeaderReceived = delegate { };
		public event Action OnSourceStarted = delegate { };
		public event Action OnSourceStopped = delegate { };


		/// <summary>
		/// Stops a running source before swapping in the new protocol but does not restart; Start
		/// must be called again to process the new stream.
		/// </summary>
		public void SetStream(Protocol stream, ContentType contentType)
		{
			if (IsRunning)
			{
				Logger.LogMessage("MediaProcessor: {0} - Stopping previous Source", name);
				Stop();
			}

			protocol = stream;
			this.contentType = contentType;
			OnModified();
		}

		#region Lockable operations

		/// <summary>
		/// Bounds the wait passed to timeoutLock.Lock in Start and Stop, which take the same lock.
		/// </summary>
		private readonly TimeSpan maxLockTime = TimeSpan.FromSeconds(10);
		private readonly TimeoutLock timeoutLock = new TimeoutLock();

		#region Support methods

		public void Start()
		{
			// Checked once without the lock as a cheap exit and again inside it, so two concurrent
			// callers cannot both start a thread.
			if (IsRunning) return;

			try
			{
				using (timeoutLock.Lock(maxLockTime))
				{
					if (IsRunning) return;

					IsRunning = true;
					packetsRead = 0;

					// When DumpInput is set, every byte read from the source is also copied to a
					// file named IN-<name>.bin in the assembly's directory; Stop disposes it.
					if (DumpInput)
						inputBin = new BinWriter(AssemblyHelper.GetCurrentDirectory(), "IN-" + name + ".bin", true);

					// Arms the watchdog as a one-shot 15000 ms timer (period Infinite); each
					// delivered frame re-arms it, so it fires only after 15 seconds with no
					// frames.
					watchdogTimer.Change(watchdogTimeout * 1000, Timeout.Infinite);

					mediaProcessorThread = new Thread(MediaProcessorThread);
					mediaProcessorThread.IsBackground = true;
					mediaProcessorThread.Name = name + " Media Processor";
					Logger.LogMessage("MediaProcessor: {0} Starting MediaProcessor Thread [{1}]", LogMessageType.Information,
						name, mediaProcessorThread.ManagedThreadId);
					mediaProcessorThread.Start();
				}
			}
			catch (Exception e)
			{
				// Failures, including ones from taking the lock, are logged and swallowed; the
				// caller gets no exception.
				Logger.LogMessage("Cannot start processor", LogMessageType.Error, e);
			}
		}

		public void Stop()
		{
			if (!IsRunning) return;

			try
			{
				using (timeoutLock.Lock(maxLockTime))
				{
					if (!IsRunning) return;

					Logger.LogMessage("MediaProcessor: {0} Stopping Thread [{1}] ...", LogMessageType.Information, name,
						mediaProcessorThread.ManagedThreadId);

					// Clearing the flag lets the loop exit at its next check, which happens only
					// after the current blocking read returns.
					IsRunning = false;

					// If the thread has not finished within StopTimeout, it is aborted and given
					// one more StopTimeout to end.
					if (!mediaProcessorThread.Join(StopTimeout))
					{
						mediaProcessorThread.Abort();
						mediaProcessorThread.Join(StopTimeout);
					}

					// Disposed only after the thread has been joined or aborted, since that thread
					// writes to it.
					if (inputBin != null)
						inputBin.Dispose();
					inputBin = null;
				}
			}
			catch (Exception e)
			{
				Logger.LogMessage("Cannot stop processor", LogMessageType.Error, e);
			}
		}

		#endregion

		#region Media Processor Thread Implementation

		private void MediaProcessorThread()
		{
			// Returns before the try block, so for Unknown the finally cleanup does not run; the
			// protocol stays open, and the watchdog armed by Start later calls Stop.
			if (contentType == ContentType.Unknown)
				return;

			try
			{
				// Re-arms the watchdog and raises OnSourceStarted on this thread before any data
				// is read.
				FireSourceStarted();

				// Each case runs a loop that ends when IsRunning goes false or rethrows after
				// logging; content types not listed fall through, and the thread exits via the
				// finally block.
				switch (contentType)
				{
					case ContentType.AudioMpeg:
					case ContentType.AudioMP3s:
						MpegProcessor();
						break;

					case ContentType.AudioAAC:
					case ContentType.AudioAACP:
						AacProcessor();
						break;

					case ContentType.ApplicationMMS:
						AsfProcessor();
						break;

					case ContentType.ApplicationFCS:
						RtmpProcessor();
						break;

					case ContentType.ApplicationFLV:
						FlvProcessor();
						break;
				}
			}
			catch (Exception e)
			{
				// Clearing the flag through the property raises OnModified, and any later Stop
				// call returns at once because IsRunning is already false.
				IsRunning = false;

				Logger.LogMessage("MediaProcessor: {0} Exception - {1}", LogMessageType.Error, e,
					name, Utilities.GetExceptionMessage(e));

				// Raised on a thread-pool thread, so handlers do not run on the processing thread,
				// and this thread goes on to the finally block without waiting for them.
				ThreadPool.QueueUserWorkItem(o => OnSourceStopped());
				return;
			}
			finally
			{
				// Runs on every exit from the try, including the return above; it closes the
				// source and disarms the watchdog so the watchdog cannot call Stop later.
				if (protocol != null)
					protocol.Close();

				watchdogTimer.Change(Timeout.Infinite, Timeout.Infinite);

				Logger.LogMessage("MediaProcessor: {0} Exiting thread [{1}]", LogMessageType.Information,
					name, Thread.CurrentThread.ManagedThreadId);
			}
		}

		/// <summary>
		/// Peeks a maximum-size MMS header without consuming it, parses it to learn the real header
		/// length, then reads exactly that many header bytes followed by the payload.
		/// </summary>
		private void AsfProcessor()
		{
			var data = new byte[8192];
			HasVideo = true;
			HasAudio = true;

			try
			{
				// A protocol that is not a RawProtocol makes this cast throw, which is logged and
				// rethrown by the catch below.
				var stream = (RawProtocol)protocol;
				while (IsRunning)
				{
					stream.Peek(data, 0, MmsHeader.MaxHeaderLength);
					var Hr = new MmsHeader(data);
					var Len = stream.Read(data, 0, Hr.HeaderLength);
					if (inputBin != null)
						inputBin.Write(data, 0, Len);

					// Doubles the buffer until the payload fits; for example, a 20000-byte payload
					// grows it from 8192 to 16384 to 32768. The buffer is kept at that size for
					// later packets.
					while (Hr.PayloadLength > data.Length)
						data = new byte[data.Length * 2];
					Len = stream.Read(data, 0, Hr.PayloadLength);
					if (inputBin != null)
						inputBin.Write(data, 0, Len);

					var f = new AsfFrame(Hr, data);

					// Header packets go to OnVideoHeaderReceived and are then also delivered as
					// ordinary frames below.
					if (f.IsHeader)
						OnVideoHeaderReceived(f);

					FireMediaFrameReceived(f);
				}
			}
			catch (Exception e)
			{
				// Socket failures, whether direct or wrapped as the inner exception, are logged as
				// a warning that the source stopped, and anything else is logged as an error.
				// Either way the exception is rethrown, so MediaProcessorThread's catch handles
				// the shutdown.
				if (e is System.Net.Sockets.SocketException || e.InnerException is System.Net.Sockets.SocketException)
					Logger.LogMessage("MediaProcessor: {0} Stopped - {1}", LogMessageType.Warning, e,
						name, Utilities.GetExceptionMessage(e));
				else
					Logger.LogMessage("MediaProcessor: {0} Exception - {1}", LogMessageType.Error, e,
						name, Utilities.GetExceptionMessage(e));

				throw;
			}
		}

		private void MpegProcessor()
		{
			var data = new byte[8192];
			HasVideo = false;
			HasAudio = true;
			long Pts = 0;

			try
			{
				var stream = (RawProtocol)protocol;
				// Skips input up to the MPEG audio sync pattern under its mask, so the first
				// header parsed is frame-aligned.
				stream.SyncTo(MpegAudioHeader.SyncBytes, MpegAudioHeader.SyncMask);

				while (IsRunning)
				{
					stream.Peek(data, 0, MpegAudioHeader.MaxHeaderLength);
					var Hr = new MpegAudioHeader(data);
					var Len = stream.Read(data, 0, Hr.HeaderLength);
					if (inputBin != null)
						inputBin.Write(data, 0, Len);

					while (Hr.ContentLength > data.Length)
						data = new byte[data.Length * 2];
					Len = stream.Read(data, 0, Hr.ContentLength);
					if (inputBin != null)
						inputBin.Write(data, 0, Len);

					// Pts counts the samples emitted so far; dividing by SampleRate and scaling to
					// 100 ns ticks gives the frame's time. With 1152-sample frames at 44100 Hz,
					// the third frame has Pts 2304 and gets 2304 * 10000000 / 44100 = 522448
					// ticks, about 52 ms.
					var dts = TimeSpan.FromTicks(Pts * 10000000 / Hr.SampleRate);
					var f = new Mp3Frame(Hr, data, dts);
					// Advanced after the frame is built, so the first frame starts at zero.
					Pts += Hr.Samples;

					FireMediaFrameReceived(f);
				}
			}
			catch (Exception e)
			{
				if (e is System.Net.Sockets.SocketException || e.InnerException is System.Net.Sockets.SocketException)
					Logger.LogMessage("MediaProcessor: {0} Stopped - {1}", LogMessageType.Warning, e,
						name, Utilities.GetExceptionMessage(e));
				else
					Logger.LogMessage("MediaProcessor: {0} Exception - {1}", LogMessageType.Error, e,
						name, Utilities.GetExceptionMessage(e));

				throw;
			}
		}

		private void AacProcessor()
		{
			var data = new byte[8192];
			HasVideo = false;
			HasAudio = true;
			long Pts = 0;
			bool headerSent = false;

			try
			{
				var stream = (RawProtocol)protocol;
				// Aligns to the ADTS sync pattern before the first header, as MpegProcessor does.
				stream.SyncTo(AdtsHeader.SyncBytes, AdtsHeader.SyncMask);

				while (IsRunning)
				{
					stream.Peek(data, 0, AdtsHeader.MaxHeaderLength);
					var Hr = new AdtsHeader(data);
					var Len = stream.Read(data, 0, Hr.HeaderLength);
					if (inputBin != null)
						inputBin.Write(data, 0, Len);

					while (Hr.ContentLength > data.Length)
						data = new byte[data.Length * 2];
					Len = stream.Read(data, 0, Hr.ContentLength);
					if (inputBin != null)
						inputBin.Write(data, 0, Len);

					// Same sample-count timestamp as in MpegProcessor, but each ADTS frame
					// advances Pts by the fixed AdtsHeader.Samples.
					var dts = TimeSpan.FromTicks(Pts * 10000000 / Hr.SampleRate);
					var f = new AacFrame(Hr, data, dts);
					Pts += AdtsHeader.Samples;

					// Sent once, built from the first frame's object type, sample rate and
					// channels, and raised before that frame so subscribers get the codec
					// configuration first.
					if (!headerSent)
					{
						var a = new AudioSpecificConfig(f.ObjectType, f.SampleRate, f.Channels);

						//Update TimeStamps
						a.PresentationTimestamp = f.PresentationTimestamp;
						a.DecodeTimestamp = f.DecodeTimestamp;

						OnAudioHeaderReceived(a);
						headerSent = true;
					}

					FireMediaFrameReceived(f);
				}
			}
			catch (Exception e)
			{
				if (e is System.Net.Sockets.SocketException || e.InnerException is System.Net.Sockets.SocketException)
					Logger.LogMessage("MediaProcessor: {0} Stopped - {1}", LogMessageType.Warning, e,
						name, Utilities.GetExceptionMessage(e));
				else
					Logger.LogMessage("MediaProcessor: {0} Exception - {1}", LogMessageType.Error, e,
						name, Utilities.GetExceptionMessage(e));

				throw;
			}
		}

		/// <summary>
		/// Audio and video messages become frames, data messages carry metadata, and command
		/// messages get the replies built below, all over the same connection.
		/// </summary>
		private void RtmpProcessor()
		{
			HasVideo = false;
			HasAudio = false;

			try
			{
				var stream = (RtmpProtocol)protocol;
				var publishName = "";
				double clientId = 0;
				// Audio and video are each held back by one message: a frame is emitted only when
				// the next one of its kind arrives, so its Duration can be taken from the
				// timestamp gap.
				FlvAudioFrame lastAudioFrame = null;
				FlvVideoFrame lastVideoFrame = null;
				// Highest video presentation time seen so far, used to spot frames that arrive out
				// of presentation order.
				TimeSpan lastVideoTms = TimeSpan.Zero;

				while (IsRunning)
				{
					var packet = stream.Read();

					if (packet.Payload.Length == 0) continue;

					switch (packet.PacketType)
					{
							#region FCS Message Handling

						case 8: //Audio

							HasAudio = true;
							var lastAudioTms = TimeSpan.Zero;
							if (lastAudioFrame != null)
							{
								// Gap in milliseconds to the held frame; for example, a frame held
								// at 1000 ms and this packet at 1023 ms give 23, which becomes
								// that frame's Duration. Negative gaps and gaps over 1000 ms are
								// only logged, leaving the Duration the frame was built with.
								var tmd = (int)(packet.TimeStamp - lastAudioFrame.DecodeTimestamp.TotalMilliseconds);
								if (tmd < 0)
									Logger.LogMessage("MediaProcessor: {0} Audio Packet TimeStamp out of sequence ({1},{2})",
										LogMessageType.Warning, Name, lastAudioFrame.DecodeTimestamp.TotalMilliseconds, packet.TimeStamp);
								else if (tmd > 1000)
									Logger.LogMessage("MediaProcessor: {0} Audio Packet TimeStamp difference too large ({1},{2})",
										LogMessageType.Warning, Name, lastAudioFrame.DecodeTimestamp.TotalMilliseconds, packet.TimeStamp);
								else
									lastAudioFrame.Duration = TimeSpan.FromMilliseconds(tmd);

								lastAudioTms = lastAudioFrame.Duration;

								if (lastAudioFrame.IsHeader)
									OnAudioHeaderReceived(lastAudioFrame);
								else
									FireMediaFrameReceived(lastAudioFrame);
							}

							// The new frame starts with the previous frame's Duration as its own,
							// and keeps it if its own later gap is rejected.
							lastAudioFrame = new FlvAudioFrame(packet.Payload, lastAudioTms, packet.TimeStamp, 0);
							break;

						case 9: //Video
							HasVideo = true;
							var lastTmd = TimeSpan.Zero;
							if (lastVideoFrame != null)
							{
								var tmd = (int)(packet.TimeStamp - lastVideoFrame.DecodeTimestamp.TotalMilliseconds);
								if (tmd < 0)
									Logger.LogMessage("MediaProcessor: {0} Video Packet TimeStamp out of sequence ({1},{2})",
										LogMessageType.Warning, Name, lastVideoFrame.DecodeTimestamp.TotalMilliseconds, packet.TimeStamp);
								else if (tmd > 1000)
									Logger.LogMessage("MediaProcessor: {0} Video Packet TimeStamp difference too large ({1},{2})",
										LogMessageType.Warning, Name, lastVideoFrame.DecodeTimestamp.TotalMilliseconds, packet.TimeStamp);
								else
									lastVideoFrame.Duration = TimeSpan.FromMilliseconds(tmd);

								lastTmd = lastVideoFrame.Duration;

								if (lastVideoFrame.IsHeader)
									OnVideoHeaderReceived(lastVideoFrame);
								else
									FireMediaFrameReceived(lastVideoFrame);
							}
							
							var thisVideoFrame = new FlvVideoFrame(packet.Payload, lastTmd, packet.TimeStamp, 0);
							// A frame whose presentation time is below the highest seen is marked
							// a B-frame; for example, times of 40, 120 and 80 ms mark the third.
							// Otherwise the maximum moves forward.
							if (lastVideoTms > thisVideoFrame.PresentationTimestamp)
								thisVideoFrame.VideoFrameType = VideoFrameType.BFrame;
							else
							if (lastVideoTms < thisVideoFrame.PresentationTimestamp)
								lastVideoTms = thisVideoFrame.PresentationTimestamp;

							lastVideoFrame = thisVideoFrame;
							break;

						case 18: //Meta Data
							var m18 = new ActionMessageFormat().GetValueTypes(packet.Payload);
							// Only "@setDataFrame" followed by "onMetaData" and a third value
							// counts as metadata; other data messages are ignored.
							if (m18.Count >= 3 && (string)m18[0] == "@setDataFrame" && (string)m18[1] == "onMetaData")
							{
								HasMetaData = true;
								KeyValueQueue<object> metaData = null;
								if (m18[2] is AssociativeArray)
									metaData = ((AssociativeArray)m18[2]).Properties;
								else if (m18[2] is AnonymousObject)
									metaData = ((AnonymousObject)m18[2]).Properties;

								if (metaData != null)
								{
									var p = new Hashtable();
									// Hashtable.Add throws on a duplicate key, which ends the loop
									// through the catch below.
									foreach (var entry in metaData)
										p.Add(entry.Key, entry.Value);

									OnMetaDataReceived(new StreamEvent("onMetaData", p, true) { });
								}
							}
							break;

						case 20: //Invoke
							// In a command message, element 0 is the command name, 1 the
							// transaction id and 2 the command object; anything after that is a
							// parameter.
							var m = new ActionMessageFormat().GetValueTypes(packet.Payload);
							var s = (string)m[0];
							var t = (int)(double)m[1];
							var c = (AnonymousObject)m[2];
							var parms = new ArrayList();
							for (var i = 3; i < m.Count; i++)
								parms.Add(m[i]);

							AnonymousObject ret = null;
							object retData = null;

							switch (s)
							{
								case "createStream":
									// This is the value returned in the _result reply below.
									clientId = 1;
									retData = clientId;
									break;
								case "publish":
									// Replies with an onStatus NetStream.Publish.Start on the
									// request's stream number and timestamp, naming the published
									// stream.
									publishName = (string)parms[0];
									var o = new AnonymousObject(new KeyValueQueue<object>());
									o.Properties.Add("level", "status");
									o.Properties.Add("code", "NetStream.Publish.Start");
									o.Properties.Add("description", "");
									o.Properties.Add("details", publishName);
									o.Properties.Add("clientid", clientId);

									m = new ArrayList();
									m.Add("onStatus");
									m.Add(1d);
									m.Add(null);
									m.Add(o);
									var f = new ActionMessageFormat();
									var data = f.WriteValueTypes(m);

									stream.Write(new RtmpPacket(packet.TimeStamp, 20, packet.StreamNumber, data));
									break;

								// Mirrors the publish reply with NetStream.Unpublish.Success,
								// reusing the name remembered from publish.
								case "deleteStream":
									var o1 = new AnonymousObject(new KeyValueQueue<object>());
									o1.Properties.Add("level", "status");
									o1.Properties.Add("code", "NetStream.Unpublish.Success");
									o1.Properties.Add("description", "");
									o1.Properties.Add("details", publishName);
									o1.Properties.Add("clientid", clientId);

									m = new ArrayList();
									m.Add("onStatus");
									m.Add(1d);
									m.Add(null);
									m.Add(o1);
									var f1 = new ActionMessageFormat();
									var data1 = f1.WriteValueTypes(m);

									stream.Write(new RtmpPacket(packet.TimeStamp, 20, packet.StreamNumber, data1));
									break;

								// Gets no command-specific reply; only the generic _result below
								// is sent when a transaction id is present.
								case "connect":
								case "releaseStream":
								case "FCPublish":
									break;
							}

							// A non-zero transaction id gets a _result that echoes the id, with a
							// null command object and retData, which is 1 for createStream and
							// null for every other command.
							if (t != 0)
							{
								m = new ArrayList();
								m.Add("_result");
								m.Add((double)t);
								m.Add(ret);
								m.Add(retData);
								var f2 = new ActionMessageFormat();
								var data2 = f2.WriteValueTypes(m);
								stream.Write(new RtmpPacket(packet.TimeStamp, 20, packet.StreamNumber, data2));
							}
							break;
							#endregion
					}

				}
			}
			catch (Exception e)
			{
				if (e is System.Net.Sockets.SocketException || e.InnerException is System.Net.Sockets.SocketException)
					Logger.LogMessage("MediaProcessor: {0} Stopped - {1}", LogMessageType.Warning, e,
						name, Utilities.GetExceptionMessage(e));
				else
					Logger.LogMessage("MediaProcessor: {0} Exception - {1}", LogMessageType.Error, e,
						name, Utilities.GetExceptionMessage(e));

				throw;
			}
		}

		/// <summary>
		/// Skips the FLV file header, then loops over tags (header, body, trailing size field),
		/// turning audio and video tags into frames with the same hold-back and B-frame logic as
		/// RtmpProcessor.
		/// </summary>
		private void FlvProcessor()
		{
			var header = new byte[8192];
			HasVideo = false;
			HasAudio = false;

			var n = 0;
			FlvAudioFrame audioFrame = null;
			FlvVideoFrame videoFrame = null;
			TimeSpan lastTms = TimeSpan.Zero;

			try
			{
				var stream = (RawProtocol)protocol;
				// The file header is read only to consume it and dump it; its contents are not
				// used.
				n = stream.Read(header, 0, FlvHeader.HeaderSize);
				if (inputBin != null)
					inputBin.Write(header, 0, n);

				while (IsRunning)
				{
					n = stream.Read(header, 0, FlvTag.HeaderSize);
					if (inputBin != null)
						inputBin.Write(header, 0, n);

					var type = (FlvTagType)header[0];
					// Body length is a 24-bit big-endian value; bytes 00 02 00 give 512.
					var l = (header[1] << 16) | (header[2] << 8) | header[3];
					// Timestamp has byte 7 as its top 8 bits above bytes 4 to 6; bytes 4 to 7 of
					// 00 01 F4 00 give 500 ms. Indices up to 10 are read, so FlvTag.HeaderSize
					// must cover eleven bytes.
					var t = ((uint)header[7] << 24) | ((uint)header[4] << 16) |
									((uint)header[5] << 8) | (uint)header[6];
					// s comes from bytes 8 and 9 and is used as the duration below; b from byte 10
					// is passed to the frame constructors.
					var s = (header[8] << 8) | header[9];
					var b = (int)header[10];

					// A fresh array per tag, sized exactly to the body length.
					var data = new byte[l];
					n = stream.Read(data, 0, l);
					if (inputBin != null)
						inputBin.Write(data, 0, n);

					switch (type)
					{
						case FlvTagType.Audio:
							HasAudio = true;
							var tmsa = TimeSpan.Zero;
							if (audioFrame != null)
							{
								// A non-zero s is taken as the held frame's duration as it stands;
								// only a zero s falls back to the timestamp gap, so a frame held
								// at 1000 ms and this tag at 1040 give 40.
								if (s == 0)
									s = (int)(t - audioFrame.DecodeTimestamp.TotalMilliseconds);

								if (s < 0)
									Logger.LogMessage("MediaProcessor: {0} Audio Packet TimeStamp out of sequence ({1},{2})",
										LogMessageType.Warning, Name, audioFrame.DecodeTimestamp.TotalMilliseconds, t);
								else
									if (s > 1000)
										Logger.LogMessage("MediaProcessor: {0} Audio Packet TimeStamp difference too large ({1},{2})",
											LogMessageType.Warning, Name, audioFrame.DecodeTimestamp.TotalMilliseconds, t);
									else
										audioFrame.Duration = TimeSpan.FromMilliseconds(s);

								tmsa = audioFrame.Duration;

								if (audioFrame.IsHeader)
									OnAudioHeaderReceived(audioFrame);
								else
									FireMediaFrameReceived(audioFrame);
							}

							audioFrame = new FlvAudioFrame(data, tmsa, t, (uint)b);
							break;

						case FlvTagType.Video:
							HasVideo = true;
							var tmsv = TimeSpan.Zero;
							if (videoFrame != null)
							{
								// Same duration rule as for audio tags.
								if (s == 0)
									s = (int)(t - videoFrame.DecodeTimestamp.TotalMilliseconds);

								if (s < 0)
									Logger.LogMessage("MediaProcessor: {0} Video Packet TimeStamp out of sequence ({1},{2})",
										LogMessageType.Warning, Name, videoFrame.DecodeTimestamp.TotalMilliseconds, t);
								else
									if (s > 1000)
										Logger.LogMessage("MediaProcessor: {0} Video Packet TimeStamp difference too large ({1},{2})",
											LogMessageType.Warning, Name, videoFrame.DecodeTimestamp.TotalMilliseconds, t);
									else
										videoFrame.Duration = TimeSpan.FromMilliseconds(s);

								tmsv = videoFrame.Duration;

								if (videoFrame.IsHeader)
									OnVideoHeaderReceived(videoFrame);
								else
									FireMediaFrameReceived(videoFrame);
							}

							var thisVideoFrame = new FlvVideoFrame(data, tmsv, t, (uint)b);
							// Same B-frame marking as in RtmpProcessor, with lastTms as the
							// running maximum.
							if (lastTms > thisVideoFrame.PresentationTimestamp)
								thisVideoFrame.VideoFrameType = VideoFrameType.BFrame;
							else
								if (lastTms < thisVideoFrame.PresentationTimestamp)
									lastTms = thisVideoFrame.PresentationTimestamp;

							videoFrame = thisVideoFrame;
							break;

						case FlvTagType.Meta:
							var x = new ActionMessageFormat().GetValueTypes(data);

							// Unlike RTMP, an FLV data tag starts directly with "onMetaData"
							// followed by the object.
							if (x.Count >= 2 && (string) x[0] == "onMetaData")
							{
								HasMetaData = true;
								KeyValueQueue<object> metaData = null;
								if (x[1] is AssociativeArray)
									metaData = ((AssociativeArray) x[1]).Properties;
								else
								{
									if (x[1] is AnonymousObject)
										metaData = ((AnonymousObject) x[1]).Properties;
								}

								if (metaData != null)
								{
									var p = new Hashtable();
									foreach (var m in metaData)
										p.Add(m.Key, m.Value);

									OnMetaDataReceived(new StreamEvent("onMetaData", p, true));
								}
							}
							break;
					}

					// Consumes the trailing size field after each tag body so the next read starts
					// at a tag header; its value is not checked.
					n = stream.Read(header, 0, FlvTag.FooterSize);
					if (inputBin != null)
						inputBin.Write(header, 0, n);
				}
			}
			catch (Exception e)
			{
				if (e is System.Net.Sockets.SocketException || e.InnerException is System.Net.Sockets.SocketException)
					Logger.LogMessage("MediaProcessor: {0} Stopped - {1}", LogMessageType.Warning, e,
						name, Utilities.GetExceptionMessage(e));
				else
					Logger.LogMessage("MediaProcessor: {0} Exception - {1}", LogMessageType.Error, e,
						name, Utilities.GetExceptionMessage(e));

				throw;
			}
		}
		#endregion

		public string GetInfo()
		{
			var theInfo = new System.Text.StringBuilder();

			theInfo.AppendFormat("Source Content-Type:{0}{1}", contentType, Environment.NewLine);
			theInfo.AppendFormat("Source Running:{0}{1}", IsRunning, Environment.NewLine);
			// Reads the protocol directly, so SetStream must have been called first.
			theInfo.AppendFormat("Source Read:{0}{1}", protocol.BytesRead, Environment.NewLine);

			return theInfo.ToString();
		}

		#endregion

		#region Watchdog implementation

		/// <summary>
		/// Runs on a timer thread when 15 seconds pass with no delivered frame; Stop then joins the
		/// processing thread from that timer thread.
		/// </summary>
		private void Watchdog(object state)
		{
			Logger.LogMessage("Watchdog: MediaProcessor {0} - Timeout ({1} sec) - Stopping MediaProcessor", LogMessageType.Error,
				name, watchdogTimeout);
			Stop();
		}

		#endregion

		#region Helpers

		private void FireMediaFrameReceived(IMediaFrame theFrame)
		{
			// Pushes the watchdog deadline another 15 seconds out before counting and delivering
			// the frame.
			watchdogTimer.Change(watchdogTimeout * 1000, Timeout.Infinite);
			Interlocked.Increment(ref packetsRead);
			OnMediaFrameReceived(theFrame);
		}

		private void FireSourceStarted()
		{
			// Arms the watchdog at thread start, so a source that never yields a frame is stopped
			// after 15 seconds.
			watchdogTimer.Change(watchdogTimeout * 1000, Timeout.Infinite);
			OnSourceStarted();
		}
		#endregion
	}
}
