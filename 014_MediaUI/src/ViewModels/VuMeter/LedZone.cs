/*
 * Describes one colour band of a VU meter: its lit and unlit colours, how many LEDs it covers, and
 * a brush for the peak marker.
 */
using System.Windows.Media;

namespace MediaUI.ViewModels.VuMeter
{
    public class LedZone
    {
        public System.Drawing.Color OnColor;
        public System.Drawing.Color OffColor;
        public Brush PeakBrush;
        public int Count;

        public void Initialize()
        {
            if (PeakBrush != null) return;
            // Built once from the lit colour's RGB; alpha is dropped.
            PeakBrush = new SolidColorBrush(Color.FromRgb(OnColor.R, OnColor.G, OnColor.B));
        }
    }
}
