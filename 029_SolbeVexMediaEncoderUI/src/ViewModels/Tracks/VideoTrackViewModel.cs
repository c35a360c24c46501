/*
 * Video track view model that adds the current frame image and its visibility to the shared track
 * properties. When no frame has been set, VideoSample returns a blank gray placeholder. The
 * placeholder is drawn once, the first time it is needed, and then cached. The frame is hidden
 * whenever NoDevice is true.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SolbeVex.Common.Events;

namespace SolbeVex.MediaEncoder.UI.ViewModels.Tracks
{
    public class VideoTrackViewModel : TrackViewModel
    {
        private const string VIDEO_SAMPLE_PROP = "VideoSample";
        private const string VIDEO_SAMPLE_VISIBILITY_PROP = "VideoSampleVisibility";

        private Visibility videoSampleVisibility;
        private ImageSource videoSample;
        private ImageSource blankVideoSample;

        private ImageSource BlankVideoSample
        {
            get
            {
                // Generated on first access and reused afterwards.
                return blankVideoSample ?? (blankVideoSample = GenerateBlankImageSource());
            }
        }

        public Visibility VideoSampleVisibility
        {
            get
            {
                return videoSampleVisibility;
            }
            private set
            {
                if (videoSampleVisibility == value)
                {
                    return;
                }

                videoSampleVisibility = value;
                RaisePropertyChanged(VIDEO_SAMPLE_VISIBILITY_PROP);
            }
        }

        public ImageSource VideoSample
        {
            get
            {
                // A null frame shows the blank placeholder instead of nothing.
                return videoSample ?? BlankVideoSample;
            }
            set
            {
                videoSample = value;
                // Unlike the other setters, this one has no equality check, so every assignment
                // notifies, even with the same image.
                RaisePropertyChanged(VIDEO_SAMPLE_PROP);
            }
        }

        private ImageSource GenerateBlankImageSource()
        {
            DrawingVisual dv = new DrawingVisual();
            using (DrawingContext ctx = dv.RenderOpen())
            {
                // Draw a rectangle with a gray background
                ctx.DrawRectangle(Brushes.Gray, new Pen (Brushes.White, 1), new Rect(0, 0, 120, 90));
            }
            // The bitmap is 120 by 90 pixels, matching the rectangle drawn above, with a gray fill
            // and a one-pixel white border.
            RenderTargetBitmap rtb = new RenderTargetBitmap(120, 90, 0, 0, PixelFormats.Pbgra32);
            rtb.Render(dv);
            return rtb;
        }

        protected override void UpdateNoDevice()
        {
            // Hidden rather than collapsed, so the image keeps its layout space while no device is
            // present.
            VideoSampleVisibility = NoDevice ? Visibility.Hidden : Visibility.Visible;
        }
    }
}
