/*
 * Normalizes frames to FLV before raising OnMediaFrameProcessed. Audio frames that are not already
 * FlvAudioFrame are wrapped in a new one, FLV video frames pass through, and null frames or frames
 * that are neither audio nor video are dropped silently.
 */
using SolbeVex.MediaProxy.Format;

namespace SolbeVex.MediaProxy.Processors
{
    public class FlvConverter
    {
        /// <summary>
        /// Starts with an empty handler, so raising it needs no null check when nobody has
        /// subscribed.
        /// </summary>
        public event System.Action<long, IMediaFrame> OnMediaFrameProcessed = (a, b) => { };

        public void MediaFrameArrived(long timeKey, IMediaFrame mediaFrame)
        {
            if (mediaFrame == null)
                return;

            var audioframe = mediaFrame as IAudioFrame;
            var videoframe = mediaFrame as IVideoFrame;

            // A frame that implements both interfaces is treated as audio.
            if (audioframe != null)
            {
                this.ProcessAudioFrame(timeKey, audioframe);                
            }
            else if (videoframe != null)
            {
                this.ProcessVideoFrame(timeKey, videoframe);
            }
        }

        private void ProcessAudioFrame(long timeKey, IAudioFrame audioFrame)
        {
            if (audioFrame is FlvAudioFrame)
            {
                this.OnMediaFrameProcessed(timeKey, audioFrame);
            }
            else
            {
                this.OnMediaFrameProcessed(timeKey, new FlvAudioFrame(audioFrame));
            }
        }
        
        private void ProcessVideoFrame(long timeKey, IVideoFrame videoFrame)
        {
            if (!(videoFrame is FlvVideoFrame))
            {
                // Video has no conversion path, so any other video frame type throws instead of
                // being dropped.
                throw new System.Exception("Unrecognized Video Type: " + videoFrame.GetType().Name);
            }

            this.OnMediaFrameProcessed(timeKey, videoFrame);
        }
    }
}
