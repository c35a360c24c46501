/*
 * Supplies replacement audio and video frames from a local FLV file whose name is built from the
 * current output format, so a stream can put that media in place of a stretch of its own. Format
 * setters work under one lock and mark the format dirty. That closes any open file, narrows the
 * folder watcher to the expected filename and brings the periodic status refresh forward to one
 * second. The refresh looks for the file in the replacement folder and, if it is missing, starts a
 * background download from a configured base path, then refreshes again when the download
 * succeeds. Callers open the file, then ask for the duration of the next video or audio group and
 * take its frames one at a time; frames of the other kind met while scanning the shared reader are
 * parked in a side cache for the other path.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Collections.Generic;
using SolbeVex.Common.IO;
using SolbeVex.Common.Logging;
using SolbeVex.MediaProxy.Common.WCF;
using SolbeVex.MediaProxy.Format;
using SolbeVex.MediaProxy.Format.Flv;


namespace SolbeVex.MediaProxy.Processors
{
    public class FlvReplacementMediaManager : IDisposable
    {
        #region members

        /// <summary>
        /// Audio frames already read and counted by GetNextReplacementAudioDuration, handed out in
        /// order by GetNextReplacementAudioFrame.
        /// </summary>
        private readonly List<IAudioFrame> audioFrames = new List<IAudioFrame>();
        /// <summary>
        /// Audio frames met while the video path was scanning the reader; the audio path reads
        /// these before pulling new frames from the reader.
        /// </summary>
        private readonly List<IAudioFrame> audioFramesCache = new List<IAudioFrame>();
        /// <summary>
        /// Raises change events for the replacement folder so a new, changed or removed replacement
        /// file triggers a quick status refresh.
        /// </summary>
        private readonly FileSystemWatcher mediaReplacementFolderWatcher;
        /// <summary>
        /// Guards the format settings, the status, the open file, the reader and all four frame
        /// lists.
        /// </summary>
        private readonly object mediaReplacementStatusLock = new object();
        /// <summary>
        /// Guards only the flag that stops timer ticks from running status refreshes on top of each
        /// other.
        /// </summary>
        private readonly object mediaReplacementStatusRefreshLock = new object();
        /// <summary>
        /// Video frames of the current group, filled by GetNextReplacementVideoDuration and handed
        /// out in order by GetNextReplacementVideoFrame.
        /// </summary>
        private readonly List<IVideoFrame> videoFrames = new List<IVideoFrame>();
        /// <summary>
        /// Video frames met while the audio path was scanning the reader; the video path reads
        /// these before pulling new frames from the reader.
        /// </summary>
        private readonly List<IVideoFrame> videoFramesCache = new List<IVideoFrame>();
        private int audioChannelCount = 2;
        private int audioSampleRate;
        private AudioFormat audioFormat = AudioFormat.MP3;
        private string distfilesProfanityRemovalMediaPath;
        private FlvMediaReader flvMediaReader;
        private bool hasAudio;
        private bool hasVideo;
        /// <summary>
        /// Starts true so the first open or duration request runs a status refresh before it tries
        /// to read a file.
        /// </summary>
        private bool mediaFormatDirty = true;
        private FileStream mediaFile;
        private string mediaFilename;
        private string mediaReplacementFolder;
        private MediaReplacementStatus mediaReplacementStatus = MediaReplacementStatus.MediaReplacementDisabled;
        private bool mediaReplacementRefreshing;
        private Timer mediaReplacementStatusRefreshTimer;
        /// <summary>
        /// Read when the timer is created and each time the timer is rescheduled, so a new value
        /// takes effect at the next reschedule.
        /// </summary>
        public TimeSpan MediaReplacementStatusRefreshInterval = TimeSpan.FromMinutes(1);
        private bool replacementEnabled = true;
        private int videoHeight;
        private VideoFormat videoFormat = VideoFormat.VP6;
        private int videoWidth;

        #endregion

        public FlvReplacementMediaManager()
        {
            // The timer fires first after one interval and then once per interval, each tick
            // refreshing the replacement status.
            mediaReplacementStatusRefreshTimer = new Timer(mediaReplacementStatusRefreshTimer_Tick);
            mediaReplacementStatusRefreshTimer.Change(MediaReplacementStatusRefreshInterval,
                                                      MediaReplacementStatusRefreshInterval);
            mediaReplacementFolderWatcher = new FileSystemWatcher();
            mediaReplacementFolderWatcher.Changed += mediaReplacementFolderWatcher_Changed;
            mediaReplacementFolderWatcher.Deleted += mediaReplacementFolderWatcher_Changed;
            mediaReplacementFolderWatcher.Renamed += mediaReplacementFolderWatcher_Changed;
            // This wide filter holds only until the first dirty mark, which swaps it for the exact
            // expected filename.
            mediaReplacementFolderWatcher.Filter = "*.flv";
            // LastWrite covers rewrites of the file in place, and FileName covers creation,
            // deletion and renaming.
            mediaReplacementFolderWatcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName;
            mediaReplacementFolderWatcher.IncludeSubdirectories = false;
        }

        #region Properties

        public SolbeVex.Common.Logging.Logger.ILogger Logger { get; set; }
        public string Name { get; set; }

        public bool ReplacementEnabled
        {
            get { return replacementEnabled; }
            set
            {
                lock (mediaReplacementStatusLock)
                {
                    // Logging and the dirty mark happen only on a real change, so setting the same
                    // value again does not close an open replacement file. Logger is used here and
                    // must be assigned first.
                    if (replacementEnabled != value)
                    {
                        replacementEnabled = value;
                        if (replacementEnabled)
                        {
                            Logger.LogMessage("Profanity Replacement enabled.", LogMessageType.Information);
                        }
                        else
                        {
                            Logger.LogMessage("Profanity Replacement disabled.", LogMessageType.Information);
                        }
                        MediaFormatDirty = true;
                    }
                }
            }
        }

        public string MediaReplacementFolder
        {
            get { return mediaReplacementFolder; }
            set
            {
                lock (mediaReplacementStatusLock)
                {
                    // The empty check runs only when the value differs, so clearing an already
                    // empty folder does not throw.
                    if (mediaReplacementFolder != value)
                    {
                        if (string.IsNullOrEmpty(value))
                        {
                            throw new ArgumentException("Value cannot be a null or empty string.");
                        }

                        mediaReplacementFolder = value;
                        if (!Directory.Exists(mediaReplacementFolder))
                        {
                            // Creating the folder up front lets the watcher attach to it and gives
                            // downloaded files a place to land.
                            Directory.CreateDirectory(mediaReplacementFolder);
                        }
                        mediaReplacementFolderWatcher.Path = value;
                        // The watcher raises no events until a folder has been assigned here.
                        mediaReplacementFolderWatcher.EnableRaisingEvents = true;
                        MediaFormatDirty = true;
                    }
                }
            }
        }

        public MediaReplacementStatus MediaReplacementStatus
        {
            get { return mediaReplacementStatus; }
        }

        public string MediaReplacementFilename
        {
            get { return mediaFilename; }
        }

        public string DistfilesProfanityRemovalMediaPath
        {
            get { return distfilesProfanityRemovalMediaPath; }
            set
            {
                lock (mediaReplacementStatusLock)
                {
                    if (distfilesProfanityRemovalMediaPath != value)
                    {
                        distfilesProfanityRemovalMediaPath = value;
                        MediaFormatDirty = true;
                    }
                }
            }
        }


        public bool HasVideo
        {
            get { return hasVideo; }
            set
            {
                lock (mediaReplacementStatusLock)
                {
                    if (hasVideo != value)
                    {
                        hasVideo = value;
                        MediaFormatDirty = true;
                    }
                }
            }
        }

        public int VideoWidth
        {
            get { return videoWidth; }
            set
            {
                lock (mediaReplacementStatusLock)
                {
                    if (videoWidth != value)
                    {
                        videoWidth = value;
                        MediaFormatDirty = true;
                    }
                }
            }
        }

        public int VideoHeight
        {
            get { return videoHeight; }
            set
            {
                lock (mediaReplacementStatusLock)
                {
                    if (videoHeight != value)
                    {
                        videoHeight = value;
                        MediaFormatDirty = true;
                    }
                }
            }
        }

        public VideoFormat VideoFormat
        {
            get { return videoFormat; }
            set
            {
                lock (mediaReplacementStatusLock)
                {
                    if (videoFormat != value)
                    {
                        videoFormat = value;
                        MediaFormatDirty = true;
                    }
                }
            }
        }

        public bool HasAudio
        {
            get { return hasAudio; }
            set
            {
                lock (mediaReplacementStatusLock)
                {
                    if (hasAudio != value)
                    {
                        hasAudio = value;
                        MediaFormatDirty = true;
                    }
                }
            }
        }

        public int AudioSampleRate
        {
            get { return audioSampleRate; }
            set
            {
                lock (mediaReplacementStatusLock)
                {
                    if (audioSampleRate != value)
                    {
                        audioSampleRate = value;
                        MediaFormatDirty = true;
                    }
                }
            }
        }

        public AudioFormat AudioFormat
        {
            get { return audioFormat; }
            set
            {
                lock (mediaReplacementStatusLock)
                {
                    if (audioFormat != value)
                    {
                        audioFormat = value;
                        MediaFormatDirty = true;
                    }
                }
            }
        }

        public int AudioChannelCount
        {
            get { return audioChannelCount; }
            set
            {
                lock (mediaReplacementStatusLock)
                {
                    if (audioChannelCount != value)
                    {
                        audioChannelCount = value;
                        MediaFormatDirty = true;
                    }
                }
            }
        }

        private bool MediaFormatDirty
        {
            get { return mediaFormatDirty; }
            // Only true has any effect; the flag is cleared solely by UpdateMediaReplacementStatus
            // once it has run.
            set
            {
                if (value)
                {
                    // Force a reprocess of files as soon as we can
                    mediaFormatDirty = true;
                    // Need to re-init replacement source
                    InternalCloseReplacementFile();
                    // Need to change filter on directory watcher
                    mediaReplacementFolderWatcher.Filter = BuildMediaFileName();
                    // Brings the next refresh forward to one second while keeping the usual
                    // interval afterwards, so the new format's file is looked up soon.
                    mediaReplacementStatusRefreshTimer.Change(TimeSpan.FromSeconds(1),
                                                              MediaReplacementStatusRefreshInterval);
                }
            }
        }


        #endregion

        #region Public Methods

        public void Dispose()
        {
            lock (mediaReplacementStatusLock)
            {
                // Nulling the timer also tells UpdateMediaReplacementStatus to return at once from
                // now on, so later refreshes do nothing.
                if (mediaReplacementStatusRefreshTimer != null)
                {
                    Logger.LogMessage("Mountpoint: {0} FlvReplacementMediaManager: Disposing refresh timer...",
                                      LogMessageType.Debug,
                                      Name);
                    mediaReplacementStatusRefreshTimer.Dispose();
                    mediaReplacementStatusRefreshTimer = null;
                }
            }
            // Runs after the timer is gone, so no scheduled refresh is still due when the file is
            // closed.
            CloseReplacementFile();
        }

        public void OpenReplacementFile()
        {
            // The status refresh runs outside the lock here, but it takes the same lock itself.
            if (mediaFormatDirty)
            {
                UpdateMediaReplacementStatus();
            }

            lock (mediaReplacementStatusLock)
            {
                // In any other status no file or reader is created, and the duration methods will
                // find no frames to read.
                if (mediaReplacementStatus == MediaReplacementStatus.ReplacementFileReady)
                {
                    mediaFile = new FileStream(mediaFilename, FileMode.Open, FileAccess.Read);
                    flvMediaReader = new FlvMediaReader { Name = Name };
                    flvMediaReader.Initialize(mediaFile);
                }
            }
        }

        public void CloseReplacementFile()
        {
            lock (mediaReplacementStatusLock)
            {
                InternalCloseReplacementFile();
            }
        }

        public void SeekToBeginning()
        {
            // A dirty format means the old file has already been closed, so a fresh open starts at
            // the beginning of the new file and no rewind is needed.
            if (mediaFormatDirty)
            {
                OpenReplacementFile();
                return;
            }

            lock (mediaReplacementStatusLock)
            {
                Logger.LogMessage(
                    "Mountpoint: " + Name + " FlvReplacementMediaManager: Resetting media replacement data in file '" +
                    mediaReplacementFolder + BuildMediaFileName() + "'.",
                    LogMessageType.Information);
                // All buffers are cleared so that no frame from the previous pass is returned
                // after the rewind.
                audioFramesCache.Clear();
                audioFrames.Clear();
                videoFramesCache.Clear();
                videoFrames.Clear();
                if (mediaFile != null)
                {
                    mediaFile.Seek(0, SeekOrigin.Begin);
                }
                if (flvMediaReader != null)
                {
                    // The reader is initialized again on the rewound stream so it reads the FLV
                    // header and the first frames anew.
                    flvMediaReader.Initialize(mediaFile);
                }
            }
        }

        // Peek forward through media to find out duration of next video frame
        public TimeSpan? GetNextReplacementVideoDuration()
        {
            if (mediaFormatDirty)
            {
                OpenReplacementFile();
            }

            lock (mediaReplacementStatusLock)
            {
                var currDuration = TimeSpan.Zero;
                // A group already buffered is summed again without reading, so repeated calls
                // return the same value until its frames are taken.
                if (videoFrames.Count > 0)
                {
                    // We already have a complete GOP in memory, so we know the duration
                    return videoFrames.Aggregate(currDuration,
                                                 (current, videoFrame) => current + videoFrame.Duration);
                }
                while (true)
                {
                    IMediaFrame currFrame = null;

                    // Frames set aside by the audio path come first, which keeps video frames in
                    // file order.
                    if (videoFramesCache.Count > 0)
                    {
                        currFrame = videoFramesCache[0];
                        videoFramesCache.RemoveAt(0);
                    }
                    else if (flvMediaReader != null)
                    {
                        currFrame = flvMediaReader.GetNextMediaFrame();
                    }

                    // Both the cache and the reader are empty, or there is no reader because the
                    // file is not ready.
                    if (currFrame == null)
                    {
                        // No more valid frame, video can't be replaced.
                        return null;
                    }


                    // Only FlvVideoFrame instances can fail the validity check, so every audio
                    // frame met here is kept for the audio path.
                    if (currFrame is IAudioFrame && IsValidReplacementFrame(currFrame))
                    {
                        // We found audio before video, so put this in the audio frame
                        // cache to pick up later, then continue
                        audioFramesCache.Add((IAudioFrame)currFrame);
                    }
                    else if (currFrame is IVideoFrame)
                    {
                        // Invalid video frames are dropped here and do not count toward the
                        // duration.
                        if (IsValidReplacementFrame(currFrame))
                        {
                            var videoFrame = (IVideoFrame)currFrame;
                            videoFrames.Add(videoFrame);
                            currDuration += currFrame.Duration;
                            // The group ends at the first frame that is neither a B-frame nor a
                            // header, so headers and B-frames before it are part of the same
                            // group. For example, B-frames of 33 ms and 33 ms followed by a
                            // P-frame of 33 ms give three buffered frames and 99 ms.
                            if (videoFrame.VideoFrameType != VideoFrameType.BFrame && !videoFrame.IsHeader)
                            {
                                break;
                            }
                        }
                    }
                }

                // The duration includes any header frames in the group, and the buffered frames
                // stay in videoFrames until taken.
                return currDuration;
            }
        }

        // Peek forward through media to find out duration of next audio frame
        public TimeSpan? GetNextReplacementAudioDuration()
        {
            if (mediaFormatDirty)
            {
                OpenReplacementFile();
            }

            lock (mediaReplacementStatusLock)
            {
                // At most one frame is ever buffered here, because the loop below adds a single
                // frame and returns.
                if (audioFrames.Count > 0)
                {
                    // We already have a complete GOP in memory, so we know the duration
                    return audioFrames.Aggregate(TimeSpan.Zero, (current, audioFrame) => current + audioFrame.Duration);
                }
                IMediaFrame currFrame = null;
                while (true)
                {
                    currFrame = null;

                    // Frames set aside by the video path come first, which keeps audio frames in
                    // file order.
                    if (audioFramesCache.Count > 0)
                    {
                        currFrame = audioFramesCache[0];
                        audioFramesCache.RemoveAt(0);
                    }
                    else if (flvMediaReader != null)
                    {
                        currFrame = flvMediaReader.GetNextMediaFrame();
                    }

                    if (currFrame == null)
                    {
                        // No more valid frame, audio can't be replaced.
                        return null;
                    }


                    // Valid video frames are parked for the video path; invalid ones are dropped.
                    if (currFrame is IVideoFrame
                        && IsValidReplacementFrame(currFrame))
                    {
                        // We found video before audio, so put this in the video frame
                        // cache to pick up later, then continue
                        videoFramesCache.Add((IVideoFrame)currFrame);
                    }
                    else if (currFrame is IAudioFrame && IsValidReplacementFrame(currFrame)
                             && !currFrame.IsHeader)
                    {
                        break;
                    }
                }
                // Only the frame that ended the loop is buffered, and its own duration is the
                // result.
                audioFrames.Add((IAudioFrame)currFrame);
                return currFrame.Duration;
            }
        }

        // get the current video frame
        public IVideoFrame GetNextReplacementVideoFrame()
        {
            // Returns null once the group buffered by GetNextReplacementVideoDuration is used up,
            // so that method has to be called first to fill the list.
            if (videoFrames.Count > 0)
            {
                var frame = videoFrames[0];
                videoFrames.RemoveAt(0);
                return frame;
            }
            return null;
        }

        // Get the current audio frame
        public IAudioFrame GetNextReplacementAudioFrame()
        {
            // Returns null once the frame buffered by GetNextReplacementAudioDuration has been
            // taken.
            if (audioFrames.Count > 0)
            {
                var frame = audioFrames[0];
                audioFrames.RemoveAt(0);
                return frame;
            }
            return null;
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Derives the expected replacement filename from the format settings. For example, VP6 at
        /// 640x480 with MP3 at 44100 Hz and two channels gives VP6-640x480_MP3-44100HzStereo.flv,
        /// and audio-only MP3 at 22050 Hz with one channel gives NoVideo_MP3-22050HzMono.flv.
        /// </summary>
        private string BuildMediaFileName()
        {
            string width;
            if (HasVideo)
            {
                width = string.Format("{0}-{1}x{2}", VideoFormat, videoWidth, videoHeight);
            }
            else
            {
                // This is a somewhat bogus filename, because we can still access replacement
                //  audio if we're only outputting audio replacement.
                width = "NoVideo";
            }
            string audioData;
            if (HasAudio)
            {
                string chans;
                // Zero channels throws only while audio is on, and the throw comes through every
                // dirty mark, including the one from the setter that changed the value.
                if (audioChannelCount == 0)
                {
                    throw new Exception("AudioChannelCount cannot be 0.");
                }
                if (audioChannelCount == 1)
                {
                    chans = "Mono";
                }
                else if (audioChannelCount == 2)
                {
                    chans = "Stereo";
                }
                else
                {
                    // Counts other than one and two are written as a number, for example
                    // 6channels.
                    chans = string.Format("{0}channels", audioChannelCount);
                }
                audioData = string.Format("{0}-{1}Hz{2}", AudioFormat, audioSampleRate, chans);
            }
            else
            {
                audioData = "NoAudio";
            }

            return width + "_" + audioData + ".flv";
        }

        private void UpdateMediaReplacementStatus()
        {
            lock (mediaReplacementStatusLock)
            {
                try
                {
                    // A null timer means the manager has been disposed, so no status is set and no
                    // download starts.
                    if (mediaReplacementStatusRefreshTimer == null)
                    {
                        return;
                    }
                    if (!replacementEnabled)
                    {
                        // Disabled (replacement switched off) is a different value from
                        // MediaReplacementDisabled, which means there is no audio or video to
                        // replace.
                        mediaReplacementStatus = MediaReplacementStatus.Disabled;
                        return;
                    }

                    Logger.LogMessage(
                        "Mountpoint: {0} FlvReplacementMediaManager: Refreshing media replacement status...",
                        LogMessageType.Information,
                        Name);

                    if (!(hasAudio || hasVideo))
                    {
                        // If neither video nor audio, replacement is not required
                        mediaReplacementStatus = MediaReplacementStatus.MediaReplacementDisabled;
                        return;
                    }
                    var dir = new DirectoryInfo(mediaReplacementFolder);
                    if (!dir.Exists)
                    {
                        Logger.LogMessage(
                            "Mountpoint: {0} FlvReplacementMediaManager: Provided media replacement directory '{1}' does not exist.",
                            LogMessageType.Error,
                            Name,
                            mediaReplacementFolder);
                        // Directory does not exist: error
                        mediaReplacementStatus = MediaReplacementStatus.Error;
                        return;
                    }

                    var filename = BuildMediaFileName();
                    // The expected path is stored before the existence check, so
                    // MediaReplacementFilename reports it even while the file is missing.
                    mediaFilename = Path.Combine(dir.FullName, filename);
                    var mediaFile = new FileInfo(mediaFilename);

                    if (!mediaFile.Exists)
                    {
                        // File does not exist in replacement media folder
                        // Refresh status to download required media
                        if (mediaFormatDirty)
                        {
                            mediaReplacementStatus = MediaReplacementStatus.ReplacementFileUnavailable;
                        }
                        // The download runs on another thread, and a successful download calls
                        // this method again, which then finds the file and marks it ready.
                        new Action(() => DownloadMediaFromDistFiles(filename)).BeginInvoke(null, null);
                    }
                    else
                    {
                        // Media file exists and is ready for replacement
                        mediaFilename = mediaFile.FullName;
                        mediaReplacementStatus = MediaReplacementStatus.ReplacementFileReady;
                    }
                }
                finally
                {
                    // The flag is cleared on every path, including early returns and exceptions,
                    // so a failed refresh is not repeated on each request; the timer retries it
                    // instead.
                    mediaFormatDirty = false;
                }
            }
        }

        /// <summary>
        /// Only FlvVideoFrame instances are checked, so audio frames and any other frame types are
        /// always treated as valid.
        /// </summary>
        private bool IsValidReplacementFrame(IMediaFrame frame)
        {
            var flvFrame = frame as FlvVideoFrame;
            if (flvFrame != null)
            {
                // A 1-byte H263 command frame carries no picture and is skipped.
                if (flvFrame.VideoFormat == VideoFormat.H263
                    && flvFrame.FlvFrameType == FlvFrameType.CommandFrame && flvFrame.PayloadLength == 1)
                {
                    return false;
                }
                // An AVC frame with no payload has nothing to show and is skipped.
                if (flvFrame.VideoFormat == VideoFormat.AVC && flvFrame.PayloadLength == 0)
                {
                    return false;
                }
            }
            return true;
        }

        private void DownloadMediaFromDistFiles(string filename)
        {
            try
            {
                // With no base path set, nothing is downloaded and the status is left as it is.
                if (string.IsNullOrEmpty(distfilesProfanityRemovalMediaPath))
                {
                    Logger.LogMessage(
                        "Mountpoint: {0} FlvReplacementMediaManager: Cannot download replacement media from Distfiles. Url is null or empty.",
                        LogMessageType.Warning,
                        Name);
                    return;
                }
                var dir = new DirectoryInfo(mediaReplacementFolder);
                var localFilename = Path.Combine(dir.FullName, filename);
                Logger.LogMessage(
                    "Mountpoint: {0} FlvReplacementMediaManager: Trying to download replacement media file {1} from distfiles...",
                    LogMessageType.Information,
                    Name,
                    filename);

                // The filename is appended to the base path with no separator added, so the
                // configured path has to end with one for the URL to come out right.
                DownloadHelper.DownloadFile(distfilesProfanityRemovalMediaPath + filename,
                                            localFilename,
                                            TimeSpan.FromSeconds(30));

                Logger.LogMessage(
                    "Mountpoint: {0} FlvReplacementMediaManager: Download of Replacement media file {1} from distfiles complete.",
                    LogMessageType.Information,
                    Name,
                    filename);
                // With the dirty flag now cleared, this refresh either finds the new file and sets
                // ready, or keeps the current status and starts another download.
                UpdateMediaReplacementStatus();
            }
            catch (WebException webEx)
            {
                // An HTTP 404 gets a distinct message; any other web failure logs the exception
                // text instead.
                if (webEx.Status == WebExceptionStatus.ProtocolError && webEx.Response is HttpWebResponse
                    && ((HttpWebResponse)webEx.Response).StatusCode == HttpStatusCode.NotFound)
                {
                    Logger.LogMessage("Mountpoint: {0} FlvReplacementMediaManager: The file {1} cannot be found on Distfiles.",
                                      LogMessageType.Error, Name, filename);
                }
                else
                {
                    Logger.LogMessage(
                        "Mountpoint: {0} FlvReplacementMediaManager: An exception occurred trying to download replacement media file from distfiles: {1}",
                        LogMessageType.Error,
                        Name,
                        webEx.Message);
                }
                // Error stays until a later refresh finds the file or the format changes.
                mediaReplacementStatus = MediaReplacementStatus.Error;
            }
            catch (Exception ex)
            {
                Logger.LogMessage(
                    "Mountpoint: {0} FlvReplacementMediaManager: An exception occurred trying to download replacement media file from distfiles: {1}",
                    LogMessageType.Error,
                    Name,
                    ex.Message);
                mediaReplacementStatus = MediaReplacementStatus.Error;
            }
        }

        private void InternalCloseReplacementFile()
        {
            // Callers may already hold this lock; taking it again on the same thread is allowed,
            // so the method can be called from setters and from CloseReplacementFile.
            lock (mediaReplacementStatusLock)
            {
                audioFramesCache.Clear();
                audioFrames.Clear();
                videoFramesCache.Clear();
                videoFrames.Clear();

                if (mediaFile != null)
                {
                    mediaFile.Close();
                    mediaFile = null;
                }
                // Dropping the reader makes the duration methods return null until the file is
                // opened again.
                flvMediaReader = null;
            }
        }

        private void mediaReplacementStatusRefreshTimer_Tick(object state)
        {
            lock (mediaReplacementStatusRefreshLock)
            {
                // A tick that arrives while a refresh is still running returns at once instead of
                // waiting for the lock behind it.
                if (mediaReplacementRefreshing)
                {
                    return;
                }
                mediaReplacementRefreshing = true;
            }
            try
            {
                // Any exception is logged rather than thrown, so one failure does not stop later
                // ticks.
                UpdateMediaReplacementStatus();
            }
            catch (Exception ex)
            {
                Logger.LogMessage(
                    "Mountpoint: {0} FlvReplacementMediaManager: An exception occurred refreshing media replacement status: {1}",
                    LogMessageType.Error,
                    Name,
                    ex.Message);
            }
            finally
            {
                mediaReplacementRefreshing = false;
            }
        }

        private void mediaReplacementFolderWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            lock (mediaReplacementStatusLock)
            {
                if (mediaReplacementStatusRefreshTimer != null)
                {
                    // Each event pushes the next refresh back to one second from now, so a burst
                    // of events while a file is written leads to one refresh shortly after the
                    // last event.
                    mediaReplacementStatusRefreshTimer.Change(TimeSpan.FromSeconds(1), MediaReplacementStatusRefreshInterval);
                }
            }
        }

        #endregion
    }
}
