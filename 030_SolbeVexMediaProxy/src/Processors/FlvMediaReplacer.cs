/*
 * Frames handed in by MediaFrameArrived go into a queue keyed by timeKey, and the Run loop takes
 * them out one at a time, either passing each original on through OnMediaFrameProcessed or
 * swapping it for frames read from a replacement media manager. "profanity" cuepoints with state
 * "start" and "stop" open and close replacement windows, which can nest through a counter. After
 * the last stop, video keeps being replaced until the next I-frame, so the stream resumes on a key
 * frame. Replacement frames are retimed from an offset and the replacement file loops when it runs
 * out. Stored audio and video headers are sent again before the first original frame of each type
 * once replacement ends.
 */
using SolbeVex.Common.Logging;
using SolbeVex.Common.Threading;
using SolbeVex.MediaProxy.Buffers;
using SolbeVex.MediaProxy.Common.WCF;
using SolbeVex.MediaProxy.Format;
using System;
using System.Threading;

namespace SolbeVex.MediaProxy.Processors {
	public class FlvMediaReplacer : BaseRunnable {
		/// <summary>
		/// Guards mediaItems and lastReceivedTimestamp; Wait/Pulse on it lets the producer and
		/// Flush wake the worker loop.
		/// </summary>
		private readonly object SyncMedia = new object();
		private readonly StreamQueueSorted<IMediaFrame> mediaItems = new StreamQueueSorted<IMediaFrame>();
		private readonly FlvReplacementMediaManager mediaReplacementManager = new FlvReplacementMediaManager();
		private IAudioFrame audioHeader;
		private bool audioIsFirstBackFromReplace;
		/// <summary>
		/// While true, the next ProcessReplacement captures the timestamp offset and opens the
		/// replacement file; it is set again each time the window count goes from 0 to 1.
		/// </summary>
		private bool isFirstReplace = true;
		/// <summary>
		/// Set when the last stop arrives while video is replaced; cleared by the next I-frame, by
		/// a new start, or when replacement media runs out.
		/// </summary>
		private bool isReplacingUntilKeyFrame;
		private TimeSpan lastReceivedTimestamp = TimeSpan.Zero;
		private TimeSpan nextAudioTimestamp = TimeSpan.Zero;
		private TimeSpan nextVideoTimestamp = TimeSpan.Zero;
		private TimeSpan pendingAudioElapsed = TimeSpan.Zero;
		private TimeSpan pendingVideoElapsed = TimeSpan.Zero;
		private bool replaceAudio = true;
		private bool replaceAudioUntilKeyFrame = true;
		/// <summary>
		/// Added to every replacement frame's timestamp: first the DTS of the first replaced
		/// original, later the greater of the two next timestamps whenever the file loops.
		/// </summary>
		private TimeSpan replaceTimestampOffset = TimeSpan.Zero;
		private bool replaceVideo = true;
		private bool replacementEnabled = true;
		/// <summary>
		/// Nesting depth of open start cuepoints; a stop lowers it only while it is positive.
		/// </summary>
		private int replacingCount;
		private IVideoFrame videoHeader;
		private bool videoIsFirstBackFromReplace;

		public FlvMediaReplacer() {
			mediaReplacementManager.Name = Name;
		}

		public string Name {
			get => base.Name;
			set {
				base.Name = value;
				mediaReplacementManager.Name = value;
			}
		}

		public bool ReplacementEnabled {
			get => replacementEnabled;
			set {
				replacementEnabled = value;
				mediaReplacementManager.ReplacementEnabled = value;
			}
		}

		public bool IsReplacing => replacingCount > 0;

		public bool IsReplacingUntilKeyFrame => isReplacingUntilKeyFrame;

		public string MediaReplacementFolder {
			get => mediaReplacementManager.MediaReplacementFolder;
			set => mediaReplacementManager.MediaReplacementFolder = value;
		}

		public MediaReplacementStatus MediaReplacementStatus => mediaReplacementManager.MediaReplacementStatus;

		public string MediaReplacementFilename => mediaReplacementManager.MediaReplacementFilename;

		public string DistfilesProfanityRemovalMediaPath {
			get => mediaReplacementManager.DistfilesProfanityRemovalMediaPath;
			set => mediaReplacementManager.DistfilesProfanityRemovalMediaPath = value;
		}

		public bool ReplaceAudio => replaceAudio;

		public bool ReplaceVideo => replaceVideo;

		public bool ReplaceAudioUntilKeyFrame {
			get => replaceAudioUntilKeyFrame;
			set => replaceAudioUntilKeyFrame = value;
		}

		public bool HasAudio {
			get => mediaReplacementManager.HasAudio;
			set => mediaReplacementManager.HasAudio = value;
		}

		public bool HasVideo {
			get => mediaReplacementManager.HasVideo;
			set => mediaReplacementManager.HasVideo = value;
		}

		public int VideoWidth {
			get => mediaReplacementManager.VideoWidth;
			set => mediaReplacementManager.VideoWidth = value;
		}

		public int VideoHeight {
			get => mediaReplacementManager.VideoHeight;
			set => mediaReplacementManager.VideoHeight = value;
		}

		protected override void Dispose(bool disposing) {
			if (disposing) {
				mediaReplacementManager.Dispose();
			}
		}

		/// <summary>
		/// Gives the replacement manager the shared logger.
		/// </summary>
		public void Initialize() {
			mediaReplacementManager.Logger = Logger.GetLogger();
		}

		/// <summary>
		/// Only keys that are present are applied; the bool casts throw InvalidCastException if the
		/// value is not a boxed bool. A "stereo" of true gives 2 channels and false gives 1.
		/// </summary>
		public void SetMetaDataHeader(StreamEvent metaDataHeader) {
			var ma = metaDataHeader.AmfMixedArray;
			if (ma.ContainsKey("hasVideo")) {
				mediaReplacementManager.HasVideo = (bool)ma["hasVideo"];
			}
			if (ma.ContainsKey("hasAudio")) {
				mediaReplacementManager.HasAudio = (bool)ma["hasAudio"];
			}
			if (ma.ContainsKey("width")) {
				mediaReplacementManager.VideoWidth = Convert.ToInt32(ma["width"]);
			}
			if (ma.ContainsKey("height")) {
				mediaReplacementManager.VideoHeight = Convert.ToInt32(ma["height"]);
			}
			if (ma.ContainsKey("stereo")) {
				mediaReplacementManager.AudioChannelCount = (bool)ma["stereo"] ? 2 : 1;
			}
			if (ma.ContainsKey("audiosamplerate")) {
				mediaReplacementManager.AudioSampleRate = Convert.ToInt32(ma["audiosamplerate"]);
			}
		}

		/// <summary>
		/// AudioSpecificConfig is wrapped in an FlvAudioFrame; any other type keeps the previous
		/// header.
		/// </summary>
		public void SetAudioHeader(IAudioFrame audioHeader) {
			if (audioHeader is FlvAudioFrame) {
				this.audioHeader = audioHeader as FlvAudioFrame;
			} else if (audioHeader is AudioSpecificConfig) {
				this.audioHeader = new FlvAudioFrame(audioHeader);
			}
		}

		/// <summary>
		/// Only FlvVideoFrame is accepted; anything else leaves the previous header in place.
		/// </summary>
		public void SetVideoHeader(IVideoFrame videoHeader) {
			if (videoHeader is FlvVideoFrame) {
				this.videoHeader = videoHeader as FlvVideoFrame;
			}
		}

		/// <summary>
		/// Wakes the worker if it is blocked in GetNextMediaFrameInfo.
		/// </summary>
		public void MediaFrameArrived(long timeKey, IMediaFrame mediaFrame) {
			lock (SyncMedia) {
				lastReceivedTimestamp = mediaFrame.DecodeTimestamp;
				mediaItems.Enqueue(timeKey, mediaFrame);
				Monitor.Pulse(SyncMedia);
			}
		}

		/// <summary>
		/// Drops frames still queued; replacement state and counters are not touched.
		/// </summary>
		public void Flush() {
			lock (SyncMedia) {
				mediaItems.Clear();
			}
		}

		public event MediaFrameProcessedEventHandler OnMediaFrameProcessed;

		/// <summary>
		/// Wakes a waiting worker so it sees IsRunning false straight away instead of after the 200
		/// ms wait.
		/// </summary>
		protected override void OnThreadStopBegin() {
			lock (SyncMedia) {
				Monitor.Pulse(SyncMedia);
			}
		}

		protected override void Run() {
			var nextFrameInfo = GetNextMediaFrameInfo();
			while (nextFrameInfo != null) {
				UpdateReplacementManagerMediaFormat(nextFrameInfo.Value);
				var nextMediaFrame = nextFrameInfo.Value;
				// Handle cuepoints
				if (nextMediaFrame is FlvCuePoint) {
					HandleCuepoint((FlvCuePoint)nextMediaFrame);
					nextFrameInfo = GetNextMediaFrameInfo();
					continue;
				}
				// Stop replacing upon reaching key frame
				if (isReplacingUntilKeyFrame && nextMediaFrame is IVideoFrame && ((IVideoFrame)nextMediaFrame).VideoFrameType == VideoFrameType.IFrame) {
					isReplacingUntilKeyFrame = false;
					mediaReplacementManager.CloseReplacementFile();
				}
				var doReplace = IsReplacing;
				// During the key-frame wait, video is always routed to replacement; audio is only
				// routed there when replaceAudioUntilKeyFrame is set and the stream has video,
				// otherwise it passes through.
				if (!doReplace && IsReplacingUntilKeyFrame) {
					if (nextMediaFrame is IVideoFrame) {
						doReplace = true;
					}
					else if (replaceAudioUntilKeyFrame && HasVideo) {
						doReplace = true;
					}
				}
				// With replacement disabled, frames pass through unchanged while cuepoints still
				// move the count.
				if (replacementEnabled && doReplace) {
					ProcessReplacement(nextMediaFrame);
				}
				else {
					FireMediaFrameProcessed(0, nextMediaFrame, true);
				}
				nextFrameInfo = GetNextMediaFrameInfo();
			}
		}

		/// <summary>
		/// Emitting a replacement frame marks its type; the next original frame of that type is
		/// then preceded by the stored header, whose DecodeTimestamp is overwritten in place with
		/// that frame's timestamp.
		/// </summary>
		protected virtual void FireMediaFrameProcessed(long timeKey, IMediaFrame mediaFrame, bool isOriginal) {
			BumpWatchdog();
			var eventHandler = OnMediaFrameProcessed;
			// Resend audio and video headers when returning from replacement
			if (isOriginal) {
				if (mediaFrame is IAudioFrame && audioIsFirstBackFromReplace && audioHeader != null) {
					audioIsFirstBackFromReplace = false;
					audioHeader.DecodeTimestamp = mediaFrame.DecodeTimestamp;
					if (eventHandler != null) {
						eventHandler(timeKey, audioHeader);
					}
				} else if (mediaFrame is IVideoFrame && videoIsFirstBackFromReplace && videoHeader != null) {
					videoIsFirstBackFromReplace = false;
					videoHeader.DecodeTimestamp = mediaFrame.DecodeTimestamp;
					if (eventHandler != null) {
						eventHandler(timeKey, videoHeader);
					}
				}
			} else {
				if (mediaFrame is IAudioFrame) {
					audioIsFirstBackFromReplace = true;
				} else if (mediaFrame is IVideoFrame) {
					videoIsFirstBackFromReplace = true;
				}
			}
			if (eventHandler != null) {
				eventHandler(timeKey, mediaFrame);
			}
		}

		/// <summary>
		/// Copies the format of each original frame into the manager, so it always holds the latest
		/// audio channels, audio format, sample rate and video format.
		/// </summary>
		private void UpdateReplacementManagerMediaFormat(IMediaFrame mediaFrame) {
			if (mediaFrame is IAudioFrame) {
				var x = (IAudioFrame)mediaFrame;
				mediaReplacementManager.AudioChannelCount = x.Channels;
				mediaReplacementManager.AudioFormat = x.AudioFormat;
				mediaReplacementManager.AudioSampleRate = x.SampleRate;
			} else if (mediaFrame is IVideoFrame) {
				var x = (IVideoFrame)mediaFrame;
				mediaReplacementManager.VideoFormat = x.VideoFormat;
			}
		}

		/// <summary>
		/// Non-profanity cuepoints, and profanity cuepoints whose method is not "mediaproxy", are
		/// forwarded; a missing method is logged and processing goes on. Profanity cuepoints
		/// handled here are consumed and not forwarded.
		/// </summary>
		private void HandleCuepoint(FlvCuePoint cuepoint) {
			if (cuepoint.FlvTagName != "profanity") {
				FireMediaFrameProcessed(0, cuepoint, true);
				return;
			}
			if (cuepoint.OriginalParameters.ContainsKey("profanity_method")) {
				if (cuepoint.OriginalParameters["profanity_method"].ToString() != "mediaproxy") {
					FireMediaFrameProcessed(0, cuepoint, true);
					return;
				}
			} else {
				Logger.LogMessage("Mountpoint: {0} FlvMediaReplacer: Failed to find parameter named 'profanity_method' in profanity cuepoint parameters.", LogMessageType.Error, Name);
			}
			if (!cuepoint.OriginalParameters.ContainsKey("profanity_state")) {
				Logger.LogMessage("Mountpoint: {0} FlvMediaReplacer: Failed to find parameter named 'profanity_state' in profanity cuepoint parameters.", LogMessageType.Error, Name);
				return;
			}
			var profanity_state = cuepoint.OriginalParameters["profanity_state"].ToString();
			switch (profanity_state) {
				// The content value picks the tracks; a missing or unrecognized value replaces
				// both.
				case "start": {
					if (cuepoint.OriginalParameters.ContainsKey("profanity_content")) {
						var profanity_content = cuepoint.OriginalParameters["profanity_content"].ToString();
						if (profanity_content == "audio") {
							Logger.LogMessage("Mountpoint: {0} FlvMediaReplacer: Enabling profanity replacement for audio only.", LogMessageType.Information, Name);
							replaceAudio = true;
							replaceVideo = false;
						} else if (profanity_content == "video") {
							Logger.LogMessage("Mountpoint: {0} FlvMediaReplacer: Enabling profanity replacement for video only.", LogMessageType.Information, Name);
							replaceAudio = false;
							replaceVideo = true;
						} else {
							replaceAudio = true;
							replaceVideo = true;
							if (profanity_content != "audio+video" && profanity_content != "video+audio") {
								Logger.LogMessage("Mountpoint: {0} FlvMediaReplacer: Failed to interpret value '{1}' of field 'profanity_content' in profanity cuepoint parameters. Replacing both audio and video by default.", LogMessageType.Warning, Name, profanity_content);
							} else {
								Logger.LogMessage("Mountpoint: {0} FlvMediaReplacer: Enabling profanity replacement for both audio and video.", LogMessageType.Information, Name);
							}
						}
					} else {
						replaceAudio = true;
						replaceVideo = true;
						Logger.LogMessage("Mountpoint: {0} FlvMediaReplacer: Failed to find parameter named 'profanity_content' in profanity cuepoint parameters. Replacing both audio and video by default.", LogMessageType.Warning, Name);
					}
					// A new start cancels any pending wait for a key frame.
					isReplacingUntilKeyFrame = false;
					replacingCount += 1;
					Logger.LogMessage("Mountpoint: {0} FlvMediaReplacer - Profanity replacement count incremented (count = {1})", LogMessageType.Information, Name, replacingCount);
					// Only the outermost start resets isFirstReplace; nested starts change just
					// the track choice. Start, start, stop leaves the count at 1, so replacement
					// goes on.
					if (replacingCount == 1) {
						isFirstReplace = true;
						if (replacementEnabled) {
							Logger.LogMessage("Mountpoint: {0} FlvMediaReplacer - Profanity replacement started.", LogMessageType.Information, Name);
						} else {
							Logger.LogMessage("Mountpoint: {0} FlvMediaReplacer - Profanity replacement disabled. Profanity start cuepoint ignored.", LogMessageType.Information, Name);
						}
					}
					break;
				}
				case "stop": {
					// A stop with no open window is ignored.
					if (replacingCount > 0) {
						Logger.LogMessage("Mountpoint: {0} FlvMediaReplacer - Profanity replacement count decremented (count = {1})", LogMessageType.Information, Name, replacingCount);
						replacingCount -= 1;
						if (replacingCount == 0) {
							Logger.LogMessage("Mountpoint: {0} FlvMediaReplacer - Profanity replacement stopped.", LogMessageType.Information, Name);
							// With video replaced, the file stays open until the next I-frame;
							// audio-only replacement closes it at once.
							if (replaceVideo) {
								isReplacingUntilKeyFrame = true;
							} else {
								mediaReplacementManager.CloseReplacementFile();
							}
						}
					}
					break;
				}
				default: {
					Logger.LogMessage("{0}FlvMediaReplacer: The parameter 'profanity_state' contains an unrecognized value: {1}", LogMessageType.Error, Name, profanity_state);
					break;
				}
			}
		}

		/// <summary>
		/// The first call sets both next timestamps to the original's DTS. Frames that are neither
		/// audio nor video emit nothing here.
		/// </summary>
		private void ProcessReplacement(IMediaFrame originalFrame) {
			if (isFirstReplace) {
				replaceTimestampOffset = originalFrame.DecodeTimestamp;
				nextAudioTimestamp = replaceTimestampOffset;
				nextVideoTimestamp = replaceTimestampOffset;
				isFirstReplace = false;
				mediaReplacementManager.OpenReplacementFile();
			}
			if (originalFrame is IAudioFrame) {
				ProcessAudioReplacement((IAudioFrame)originalFrame);
			} else if (originalFrame is IVideoFrame) {
				ProcessVideoReplacement((IVideoFrame)originalFrame);
			}
		}

		/// <summary>
		/// The original's Elapsed builds up until it is attached to the next emitted replacement
		/// frame. The loop keeps draining replacement audio until the next chunk would overrun the
		/// original's end, so the original itself is swallowed unless audio is not being replaced.
		/// </summary>
		private void ProcessAudioReplacement(IAudioFrame originalFrame) {
			var doReplace = replaceAudio;
			pendingAudioElapsed += originalFrame.Elapsed;
			while (true) {
				var nextAudioReplacementDuration = GetNextReplacementAudioDuration();
				if (nextAudioReplacementDuration == null) {
					// No replacement audio even after rewinding ends every window and passes this
					// frame through.
					replacingCount = 0;
					isReplacingUntilKeyFrame = false;
					FireMediaFrameProcessed(0, originalFrame, true);
					return;
				}
				// Gap = original end − nextAudioTimestamp. With DTS 1000 ms, duration 23 ms and
				// next 990 ms, the gap is 33 ms: a 40 ms chunk stops the loop, while a 20 ms chunk
				// is drained and the check runs again.
				if (nextAudioReplacementDuration > (originalFrame.DecodeTimestamp.Add(originalFrame.Duration).Subtract(nextAudioTimestamp))) {
					if (!doReplace) {
						FireMediaFrameProcessed(0, originalFrame, true);
					}
					break;
				}
				IAudioFrame audioFrame;
				// Drains every frame the manager hands out before the next duration check.
				while ((audioFrame = mediaReplacementManager.GetNextReplacementAudioFrame()) != null) {
					audioFrame.DecodeTimestamp = audioFrame.DecodeTimestamp.Add(replaceTimestampOffset);
					nextAudioTimestamp = audioFrame.DecodeTimestamp.Add(audioFrame.Duration);
					// Only the first frame of a drain gets the built-up Elapsed; later ones get
					// zero.
					audioFrame.Elapsed = pendingAudioElapsed;
					pendingAudioElapsed = TimeSpan.Zero;
					if (doReplace) {
						FireMediaFrameProcessed(0, audioFrame, false);
					}
				}
			}
		}

		/// <summary>
		/// Works the same as the audio path, using nextVideoTimestamp and pendingVideoElapsed.
		/// </summary>
		private void ProcessVideoReplacement(IVideoFrame originalFrame) {
			var doReplace = replaceVideo;
			pendingVideoElapsed += originalFrame.Elapsed;
			while (true) {
				var nextVideoReplacementDuration = GetNextReplacementVideoDuration();
				// No replacement video even after rewinding ends every window and passes this
				// frame through.
				if (nextVideoReplacementDuration == null) {
					replacingCount = 0;
					isReplacingUntilKeyFrame = false;
					FireMediaFrameProcessed(0, originalFrame, true);
					return;
				}
				// Same gap test as audio: stop once the next video chunk would run past the
				// original's end.
				if (nextVideoReplacementDuration > (originalFrame.DecodeTimestamp.Add(originalFrame.Duration).Subtract(nextVideoTimestamp))) {
					if (!doReplace) {
						FireMediaFrameProcessed(0, originalFrame, true);
					}
					break;
				}
				IVideoFrame videoFrame;
				while ((videoFrame = mediaReplacementManager.GetNextReplacementVideoFrame()) != null) {
					videoFrame.DecodeTimestamp = videoFrame.DecodeTimestamp.Add(replaceTimestampOffset);
					nextVideoTimestamp = videoFrame.DecodeTimestamp.Add(videoFrame.Duration);
					videoFrame.Elapsed = pendingVideoElapsed;
					pendingVideoElapsed = TimeSpan.Zero;
					if (doReplace) {
						FireMediaFrameProcessed(0, videoFrame, false);
					}
				}
			}
		}

		/// <summary>
		/// Blocks in 200 ms waits while running; returns null once stopped, which ends Run, leaving
		/// any queued frames behind.
		/// </summary>
		private StreamQueueItem<long, IMediaFrame> GetNextMediaFrameInfo() {
			lock (SyncMedia) {
				while (IsRunning) {
					if (mediaItems.Count > 0) {
						return mediaItems.Dequeue();
					}
					Monitor.Wait(SyncMedia, 200);
				}
				return null;
			}
		}

		/// <summary>
		/// On exhaustion the file is rewound and the offset moves to the later next timestamp, so
		/// looped frames follow the last one sent. With next audio at 5.02 s and next video at 5.00
		/// s, a frame at 0.1 s becomes 5.12 s. A null after the rewind makes the caller give up.
		/// </summary>
		private TimeSpan? GetNextReplacementAudioDuration() {
			var duration = mediaReplacementManager.GetNextReplacementAudioDuration();
			if (duration == null) {
				replaceTimestampOffset = nextAudioTimestamp > nextVideoTimestamp ? nextAudioTimestamp : nextVideoTimestamp;
				mediaReplacementManager.SeekToBeginning();
				duration = mediaReplacementManager.GetNextReplacementAudioDuration();
			}
			return duration;
		}

		/// <summary>
		/// Same rewind and offset rule as the audio path.
		/// </summary>
		private TimeSpan? GetNextReplacementVideoDuration() {
			var duration = mediaReplacementManager.GetNextReplacementVideoDuration();
			if (duration == null) {
				replaceTimestampOffset = nextAudioTimestamp > nextVideoTimestamp ? nextAudioTimestamp : nextVideoTimestamp;
				mediaReplacementManager.SeekToBeginning();
				duration = mediaReplacementManager.GetNextReplacementVideoDuration();
			}
			return duration;
		}

		/// <summary>
		/// Calls made from this class always pass a timeKey of 0.
		/// </summary>
		public delegate void MediaFrameProcessedEventHandler(long timeKey, IMediaFrame mediaFrame);
	}
}
