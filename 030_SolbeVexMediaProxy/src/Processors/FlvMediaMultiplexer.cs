/*
 * Builds an FLV processing pipeline and drives it as one multiplexer. Each incoming frame goes to
 * a converter, whose output is fanned out to two branches. One branch is a preview packetizer. The
 * other runs through cuepoint insertion, media replacement, audio frame grouping and a final
 * packetizer. Packets from the two packetizers are raised through the base class's preview and
 * multiplexed events. Property setters copy values to the stages that take them, while Start and
 * Stop run all five buffered stages concurrently under a timeout lock and change state only after
 * every stage returns.
 */
using System;
using SolbeVex.Common.Logging;
using SolbeVex.Common.Threading;
using SolbeVex.MediaProxy.Buffers;
using SolbeVex.MediaProxy.Format;
using SolbeVex.MediaProxy.Common.WCF;

namespace SolbeVex.MediaProxy.Processors
{
  public class FlvMediaMultiplexer : MediaMultiplexer
  {
    /// <summary>
    /// Bounds how long Start and Stop wait for timeoutLock, so that two Start or Stop calls never
    /// run stage transitions at the same time. If the wait ends in an exception, Start logs it and
    /// rethrows it, while Stop only logs it.
    /// </summary>
    private readonly TimeSpan maxLockTime = TimeSpan.FromSeconds( 10 );
    private readonly TimeoutLock timeoutLock = new TimeoutLock();

    /// <summary>
    /// The converter is not started, stopped, flushed, given a timeout or given a logger. Only
    /// these five stages are.
    /// </summary>
    private readonly FlvAudioFrameGrouper audioFrameGrouper;
    private readonly FlvConverter converter;
    private readonly FlvCuepointInserter cuepointInserter;
    private readonly FlvStreamPacketizer finalPacketizer;
    private readonly FlvMediaReplacer mediaReplacer;
    private readonly FlvStreamPacketizer previewPacketizer;

    public FlvMediaMultiplexer()
    {
      converter = new FlvConverter();
      previewPacketizer = new FlvStreamPacketizer();
      cuepointInserter = new FlvCuepointInserter();
      mediaReplacer = new FlvMediaReplacer();
      audioFrameGrouper = new FlvAudioFrameGrouper();
      finalPacketizer = new FlvStreamPacketizer();

      previewPacketizer.Name = "Preview Packetizer";
      finalPacketizer.Name = "Final Packetizer";

      // Defaults that can be overridden later through CuepointBufferingTime and
      // AudioGrouperBufferingTime.
      cuepointInserter.BufferingTime = TimeSpan.FromSeconds( 5 );
      audioFrameGrouper.BufferingTime = TimeSpan.FromMilliseconds(500);
      // Only the preview branch filters streams; the final packetizer keeps the default setting.
      previewPacketizer.FilterStreams = true;

      // All five stages share a 90 second timeout. Each one reports expiry through TimeoutElapsed,
      // which ends in OnProcessorTimeoutElapsed and the watchdog.
      var stdTimeout = TimeSpan.FromSeconds(90);
      previewPacketizer.Timeout = stdTimeout;
      cuepointInserter.Timeout = stdTimeout;
      mediaReplacer.Timeout = stdTimeout;
      audioFrameGrouper.Timeout = stdTimeout;
      finalPacketizer.Timeout = stdTimeout;

      previewPacketizer.TimeoutElapsed += OnProcessorTimeoutElapsed;
      cuepointInserter.TimeoutElapsed += OnProcessorTimeoutElapsed;
      mediaReplacer.TimeoutElapsed += OnProcessorTimeoutElapsed;
      audioFrameGrouper.TimeoutElapsed += OnProcessorTimeoutElapsed;
      finalPacketizer.TimeoutElapsed += OnProcessorTimeoutElapsed;

      // The converter feeds both branches, so each converted frame reaches the preview packetizer
      // and the cuepoint inserter. The remaining subscriptions chain the main branch in order:
      // inserter, replacer, grouper, final packetizer.
      converter.OnMediaFrameProcessed += previewPacketizer.MediaFrameArrived;
      converter.OnMediaFrameProcessed += cuepointInserter.MediaFrameArrived;
      cuepointInserter.OnMediaFrameProcessed += mediaReplacer.MediaFrameArrived;
      mediaReplacer.OnMediaFrameProcessed += audioFrameGrouper.MediaFrameArrived;
      audioFrameGrouper.OnMediaFrameProcessed += finalPacketizer.MediaFrameArrived;
      // The packetizers are the only stages whose output leaves this class.
      previewPacketizer.OnStreamPacketReady += FirePreviewPacketReady;
      finalPacketizer.OnStreamPacketReady += FireMultiplexedPacketReady;
    }

    /// <summary>
    /// Write-only, and passed only to the two packetizers.
    /// </summary>
    public bool IsAdaptive
    {
      set
      {
        finalPacketizer.IsAdaptive = value;
        previewPacketizer.IsAdaptive = value;
      }
    }

    /// <summary>
    /// The setter renames only the three middle stages. The packetizers keep the names assigned in
    /// the constructor.
    /// </summary>
    public override string Name
    {
      get
      {
        return base.Name;
      }
      set
      {
        base.Name = value;
        cuepointInserter.Name = value;
        mediaReplacer.Name = value;
        audioFrameGrouper.Name = value;
      }
    }

    /// <summary>
    /// Taken directly from the inserter, which counts the cuepoints it has emitted.
    /// </summary>
    public override int CuePointsSent
    {
      get
      {
        return cuepointInserter.CuePointsSent;
      }
    }

    public override ContainerType ContainerType
    {
      get
      {
        return ContainerType.FLV;
      }
    }

    public override ContentType OutputContentType
    {
      get
      {
        return ContentType.ApplicationFLV;
      }
    }

    /// <summary>
    /// The base keeps the value that the getter returns. The replacer and both packetizers get
    /// copies.
    /// </summary>
    public override int VideoWidth
    {
      get
      {
        return base.VideoWidth;
      }
      set
      {
        base.VideoWidth = value;
        mediaReplacer.VideoWidth = value;
        previewPacketizer.VideoWidth = value;
        finalPacketizer.VideoWidth = value;
      }
    }

    public override int VideoHeight
    {
      get
      {
        return base.VideoHeight;
      }
      set
      {
        base.VideoHeight = value;
        mediaReplacer.VideoHeight = value;
        previewPacketizer.VideoHeight = value;
        finalPacketizer.VideoHeight = value;
      }
    }

    /// <summary>
    /// Unlike width and height, the ratio is not passed to the replacer.
    /// </summary>
    public override double VideoRatio
    {
      get
      {
        return base.VideoRatio;
      }
      set
      {
        base.VideoRatio = value;
        previewPacketizer.VideoRatio = value;
        finalPacketizer.VideoRatio = value;
      }
    }

    /// <summary>
    /// This setter also reaches the cuepoint inserter. HasAudio below does not.
    /// </summary>
    public override bool HasVideo
    {
      get
      {
        return base.HasVideo;
      }
      set
      {
        base.HasVideo = value;
        mediaReplacer.HasVideo = value;
        cuepointInserter.HasVideo = value;
        previewPacketizer.HasVideo = value;
        finalPacketizer.HasVideo = value;
      }
    }

    public override bool HasAudio
    {
      get
      {
        return base.HasAudio;
      }
      set
      {
        base.HasAudio = value;
        mediaReplacer.HasAudio = value;
        previewPacketizer.HasAudio = value;
        finalPacketizer.HasAudio = value;
      }
    }

    /// <summary>
    /// Reads and writes the grouper directly, with no copy kept in the base. A value set here
    /// replaces the 500 ms constructor default.
    /// </summary>
    public override TimeSpan AudioGrouperBufferingTime
    {
      get
      {
        return audioFrameGrouper.BufferingTime;
      }
      set
      {
        audioFrameGrouper.BufferingTime = value;
      }
    }

    public override TimeSpan CuepointBufferingTime
    {
      get
      {
        return cuepointInserter.BufferingTime;
      }
      set
      {
        cuepointInserter.BufferingTime = value;
      }
    }

    /// <summary>
    /// This property and the replacement properties below all delegate to the replacer, which alone
    /// does media replacement.
    /// </summary>
    public bool IsReplacing
    {
      get
      {
        return mediaReplacer.IsReplacing;
      }
    }

    public string DistfilesProfanityRemovalMediaPath
    {
      get
      {
        return mediaReplacer.DistfilesProfanityRemovalMediaPath;
      }
      set
      {
        mediaReplacer.DistfilesProfanityRemovalMediaPath = value;
      }
    }

    public override bool MediaReplacementEnabled
    {
      get
      {
        return mediaReplacer.ReplacementEnabled;
      }
      set
      {
        mediaReplacer.ReplacementEnabled = value;
      }
    }

    public string MediaReplacementFolder
    {
      get
      {
        return mediaReplacer.MediaReplacementFolder;
      }
      set
      {
        mediaReplacer.MediaReplacementFolder = value;
      }
    }
    public override MediaReplacementStatus MediaReplacementStatus
    {
      get
      {
        return this.mediaReplacer.MediaReplacementStatus;
      }
    }
    public override string MediaReplacementFilename
    {
      get
      {
        return this.mediaReplacer.MediaReplacementFilename;
      }
    }

    /// <summary>
    /// Write-only. It is passed to every stage that Stop waits on, but not to the converter.
    /// </summary>
    public override TimeSpan StopTimeout
    {
      set
      {
        previewPacketizer.StopTimeout = value;
        cuepointInserter.StopTimeout = value;
        mediaReplacer.StopTimeout = value;
        audioFrameGrouper.StopTimeout = value;
        finalPacketizer.StopTimeout = value;
      }
    }

    public override void Initialize()
    {
      mediaReplacer.Logger = Logger.GetLogger();
      mediaReplacer.Initialize();

      previewPacketizer.Logger = Logger.GetLogger();
      cuepointInserter.Logger = Logger.GetLogger();
      mediaReplacer.Logger = Logger.GetLogger();
      audioFrameGrouper.Logger = Logger.GetLogger();
      finalPacketizer.Logger = Logger.GetLogger();
    }

    public override void Start()
    {
      // Unlocked fast path. The state is checked again inside the lock because another caller may
      // change it between the two checks.
      if ( ProcessingState == ProcessingState.Started )
      {
        return;
      }

      try
      {
        using ( timeoutLock.Lock( maxLockTime ) )
        {
          switch ( ProcessingState )
          {
            case ProcessingState.Starting:
            case ProcessingState.Started:
              return;
            case ProcessingState.Stopped:

              // Starting is set before the stages run, so a Start call that enters the lock later
              // returns at the Starting case.
              ProcessingState = ProcessingState.Starting;

              // Each stage starts on a thread-pool thread through BeginInvoke, so slow stage
              // starts overlap rather than adding up.
              var startPacketizer = new Action( () => previewPacketizer.Start() );
              var startPacketizerResult = startPacketizer.BeginInvoke( null, null );

              var startTriggerCacheAggregator = new Action( () => cuepointInserter.Start() );
              var startTriggerCacheAggregatorResult = startTriggerCacheAggregator.BeginInvoke( null, null );

              var startMediaReplacer = new Action( () => mediaReplacer.Start() );
              var startMediaReplacerResult = startMediaReplacer.BeginInvoke( null, null );

              var startAudioFrameGrouper = new Action(() => audioFrameGrouper.Start());
              var startAudioFrameGrouperResult = startAudioFrameGrouper.BeginInvoke(null, null);

              var startMediaPacketizer = new Action( () => finalPacketizer.Start() );
              var startMediaPacketizerResult = startMediaPacketizer.BeginInvoke( null, null );

              // EndInvoke waits for each stage and rethrows any exception from its Start. If that
              // happens, the later EndInvoke calls are skipped, ProcessingState stays at Starting,
              // and the catch below logs the exception and rethrows it.
              startPacketizer.EndInvoke( startPacketizerResult );
              startTriggerCacheAggregator.EndInvoke( startTriggerCacheAggregatorResult );
              startMediaReplacer.EndInvoke(startMediaReplacerResult);
              startAudioFrameGrouper.EndInvoke(startAudioFrameGrouperResult);
              startMediaPacketizer.EndInvoke( startMediaPacketizerResult );

              // Started is set, and FireStarted raised, only after all five stages have returned.
              ProcessingState = ProcessingState.Started;
              FireStarted();

              break;
            case ProcessingState.Stopping:
              // A restart during Stopping is refused, not queued.
              throw new InvalidOperationException( "Cannot restart multiplexer until it has completely stopped." );
            default:
              throw new Exception( "Unrecognized " + ProcessingState.GetType().Name + " value provided: " + ProcessingState );
          }
        }
      }
      catch ( Exception ex )
      {
        Logger.LogMessage( "Cannot start flv media multiplexer", LogMessageType.Exception, ex );
        throw ex; // So bubbles up to whoever started the stream
      }
    }

    public override void Stop()
    {
      // Unlocked fast path, checked again under the lock as in Start.
      if ( ProcessingState == ProcessingState.Stopped )
      {
        return;
      }

      try
      {
        using ( timeoutLock.Lock( maxLockTime ) )
        {
          switch ( ProcessingState )
          {
            case ProcessingState.Starting:
            case ProcessingState.Started:
              // A multiplexer that is still Starting can be stopped too. Any Start waiting on the
              // lock will find Stopping and throw.
              ProcessingState = ProcessingState.Stopping;

              // Stops overlap on thread-pool threads, mirroring Start. EndInvoke waits for each
              // stage and rethrows any exception it raised.
              var stopPacketizer = new Action( () => previewPacketizer.Stop() );
              var stopPacketizerResult = stopPacketizer.BeginInvoke( null, null );

              var stopTriggerCacheAggregator = new Action( () => cuepointInserter.Stop() );
              var stopTriggerCacheAggregatorResult = stopTriggerCacheAggregator.BeginInvoke( null, null );

              var stopMediaReplacer = new Action( () => mediaReplacer.Stop() );
              var stopMediaReplacerResult = stopMediaReplacer.BeginInvoke( null, null );

              var stopAudioFrameGrouper = new Action(()=> audioFrameGrouper.Stop());
              var stopAudioFrameGrouperResult = stopAudioFrameGrouper.BeginInvoke(null,null);

              var stopMediaPacketizer = new Action( () => finalPacketizer.Stop() );
              var stopMediaPacketizerResult = stopMediaPacketizer.BeginInvoke( null, null );

              stopPacketizer.EndInvoke( stopPacketizerResult );
              stopTriggerCacheAggregator.EndInvoke( stopTriggerCacheAggregatorResult );
              stopMediaReplacer.EndInvoke(stopMediaReplacerResult);
              stopAudioFrameGrouper.EndInvoke(stopAudioFrameGrouperResult);
              stopMediaPacketizer.EndInvoke( stopMediaPacketizerResult );

              // No event is raised on stop, unlike FireStarted on start.
              ProcessingState = ProcessingState.Stopped;
              break;
            case ProcessingState.Stopping:
            case ProcessingState.Stopped:
              return;
            default:
              throw new Exception( "Unrecognized " + ProcessingState.GetType().Name + " value provided: " + ProcessingState );
          }
        }
      }
      catch ( Exception ex )
      {
        // Unlike Start, failures here are logged and swallowed, so callers of Stop never see an
        // exception. The state may then remain Stopping.
        Logger.LogMessage( "Cannot stop flv media multiplexer", LogMessageType.Exception, ex );
      }
    }

    /// <summary>
    /// Headers go to the replacer and both packetizers. The cuepoint inserter and the grouper never
    /// receive them.
    /// </summary>
    public override void SetMetaDataHeader( StreamEvent metaDataHeader )
    {
      mediaReplacer.SetMetaDataHeader( metaDataHeader );
      previewPacketizer.SetMetaDataHeader( metaDataHeader );
      finalPacketizer.SetMetaDataHeader( metaDataHeader );
    }

    public override void SetAudioHeader( IAudioFrame audioHeader )
    {
      mediaReplacer.SetAudioHeader( audioHeader );
      previewPacketizer.SetAudioHeader( audioHeader );
      finalPacketizer.SetAudioHeader( audioHeader );
    }

    public override void SetVideoHeader( IVideoFrame videoHeader )
    {
      mediaReplacer.SetVideoHeader( videoHeader );
      previewPacketizer.SetVideoHeader( videoHeader );
      finalPacketizer.SetVideoHeader( videoHeader );
    }

    /// <summary>
    /// Frames enter only through the converter, which feeds both branches.
    /// </summary>
    public override void MediaFrameArrived( long timeKey, IMediaFrame mediaFrame )
    {
      converter.MediaFrameArrived( timeKey, mediaFrame );
    }

    /// <summary>
    /// Cuepoints skip the converter and the preview branch. They enter the main branch at the
    /// inserter.
    /// </summary>
    public override void CuePointArrived( long timeKey, StreamEvent cuepoint )
    {
      cuepointInserter.CuePointArrived( timeKey, cuepoint );
    }

    /// <summary>
    /// Stages are flushed one after another, upstream before downstream within the main branch. The
    /// converter is not flushed.
    /// </summary>
    public override void Flush()
    {
      previewPacketizer.Flush();
      cuepointInserter.Flush();
      mediaReplacer.Flush();
      audioFrameGrouper.Flush();
      finalPacketizer.Flush();
    }

    private void OnProcessorTimeoutElapsed( object sender, EventArgs eventArgs )
    {
      // Both packetizers share a type, so this message does not say which branch timed out. Every
      // stage timeout triggers the watchdog.
      Logger.LogMessage( "{0} timed out", LogMessageType.Exception, sender.GetType().Name );
      FireWatchdogTriggered();
    }
  }
}
