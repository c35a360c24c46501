/*
 * Merges runs of small FLV audio frames into larger ones before passing them on, keeping packet
 * order. Run pulls packets until GetNextMediaPacket returns null. A groupable audio frame with
 * length at most 1400 is held back, later groupable frames are appended to it with AddFrame, and
 * the merged frame is emitted under the first frame's time key once its length passes 1400. A
 * non-groupable audio frame or a non-audio packet first flushes the held frame, then is emitted
 * itself.
 */
using SolbeVex.MediaProxy.Buffers;
using SolbeVex.MediaProxy.Core;
using SolbeVex.MediaProxy.Format;

namespace SolbeVex.MediaProxy.Processors
{
    public class FlvAudioFrameGrouper : MediaFrameProcessor
    {
        protected override void Run()
        {
            // Holds the first frame of the current group. Null means nothing is pending, and its
            // TimeKey is used when the group is emitted.
            StreamQueueItem<long, IMediaFrame> queueItem = null;

            while (true)
            {
                var currentQueueItem = this.GetNextMediaPacket();
                if (currentQueueItem == null)
                    break;

                if (currentQueueItem.Value is FlvAudioFrame)
                {
                    var currentMediaFrame = (FlvAudioFrame) currentQueueItem.Value;

                    if (queueItem != null)
                    {                        
                        if (!currentMediaFrame.CanGroup)
                        {
                            this.BumpWatchdog();
                            this.FireMediaFrameProcessed(queueItem.TimeKey, queueItem.Value);
                            this.FireMediaFrameProcessed(currentQueueItem.TimeKey, currentQueueItem.Value);
                            queueItem = null;
                        }
                        else
                        {
                            var accumulatedMediaFrame = (FlvAudioFrame) queueItem.Value;
                            // The incoming frame is appended without checking its own length, so
                            // the threshold is tested only after adding. If AddFrame adds each
                            // frame's length, three frames of 600 are held at 1200 after the
                            // second and emitted together after the third.
                            accumulatedMediaFrame.AddFrame(currentMediaFrame);

                            if (accumulatedMediaFrame.FrameLength > 1400)
                            {
                                this.BumpWatchdog();
                                this.FireMediaFrameProcessed(queueItem.TimeKey, queueItem.Value);
                                queueItem = null;
                            }
                        }                        
                    }
                    else if(currentMediaFrame.CanGroup && (currentMediaFrame.FrameLength <= 1400))
                    {
                        queueItem = currentQueueItem;
                        this.BumpWatchdog();
                    }
                    else
                    {
                        this.BumpWatchdog();
                        this.FireMediaFrameProcessed(currentQueueItem.TimeKey, currentQueueItem.Value);
                    }
                }
                else
                {
                    this.BumpWatchdog();

                    if (queueItem != null)
                    {
                        this.FireMediaFrameProcessed(queueItem.TimeKey, queueItem.Value);
                        queueItem = null;
                    }

                    this.FireMediaFrameProcessed(currentQueueItem.TimeKey, currentQueueItem.Value);
                }
            }
        }
    }
}
