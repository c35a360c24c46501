/*
 * Drives one meter bar. A raw level in 0–65535 is turned into a lit-LED count on a log10 scale,
 * which sets LightRect, a rectangle as wide as the lit LEDs, and a peak marker that holds the
 * highest count for 900 ms before it resets. Textures and size come from a TextureGenerator,
 * shared when one is passed in, otherwise built from the static LedZones.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SolbeVex.Common.Observer;

namespace MediaUI.ViewModels.VuMeter
{
    public class VuLineViewModel : PropertyChangedNotifier
    {
        private readonly int ledCount;
        private readonly TextureGenerator textureGenerator;
        private Visibility peakVisibility;
        private Brush peakBrush;
        private double peakX;
        private Rect lightRect;

        /// <summary>
        /// Static and shared by every line; the three zones total 72 LEDs.
        /// </summary>
        public static readonly List<LedZone> LedZones = new List<LedZone>
        {
            new LedZone
            {
                OnColor = System.Drawing.Color.LimeGreen,
                OffColor = System.Drawing.Color.DarkGreen,
                Count = 36
            },
            new LedZone
            {
                OnColor = System.Drawing.Color.Yellow,
                OffColor = System.Drawing.Color.Olive,
                Count = 20
            },
            new LedZone
            {
                OnColor = System.Drawing.Color.Red,
                OffColor = System.Drawing.Color.Maroon,
                Count = 16
            },
        };

        public BitmapSource DarkImg { get; private set; }

        public BitmapSource LightImg { get; private set; }

        public double Width { get; private set; }

        public double Height { get; private set; }

        public VuLineViewModel()
            : this(null)
        {
        }

        private readonly TimeSpan peakShutdownPeriod = TimeSpan.FromMilliseconds(900);

        public VuLineViewModel(TextureGenerator textGen)
        {
            // Runs on every construction, but each zone builds its brush only the first time.
            LedZones.ForEach(lz => lz.Initialize());
            textureGenerator = textGen ?? new TextureGenerator(LedZones);
            DarkImg = textureGenerator.DarkTexture;
            LightImg = textureGenerator.LightTexture;
            Height = textureGenerator.Height;
            // One pixel wider than the texture, e.g. 146.
            Width = textureGenerator.Width + 1;
            PeakVisibility = Visibility.Hidden;
            ledCount = textureGenerator.LedCount;
        }

        private int currentLevel;

        private const int MIN_LEVEL = 0;
        private const int MAX_LEVEL = 65535;
        private const bool METER_SCALE_LOG10 = true;

        /// <summary>
        /// Stores the raw level but raises no change notification; the view follows LightPos
        /// through LightRect.
        /// </summary>
        public int Level
        {
            get { return currentLevel; }
            set
            {
                LightPos = LevelToLedNumber(value);
                currentLevel = value;
            }
        }

        private int lightPos;
        private int peakPos;
        private DateTime peakShutdownTime;

        public int LightPos
        {
            get { return lightPos; }
            set
            {
                // Any exception from the peak or rectangle update is caught and dropped.
                try
                {
                    // Runs even when the position is unchanged, so the peak timer can expire
                    // between changes.
                    UpdatePeak(value);

                    if (value == lightPos) return;
                    lightPos = value;
                    // e.g. 10 lit LEDs give a rectangle 21 pixels wide.
                    LightRect = new Rect(0, 0, GetLightX(value), Height);
                }
                catch
                {
                }
            }
        }

        public Visibility PeakVisibility
        {
            get { return peakVisibility; }
            set
            {
                peakVisibility = value;
                RaisePropertyChanged("PeakVisibility");
            }
        }

        public Brush PeakBrush
        {
            get { return peakBrush; }
            set
            {
                if (peakBrush == value) return;
                peakBrush = value;
                RaisePropertyChanged("PeakBrush");
            }
        }

        public double PeakX
        {
            get { return peakX; }
            set
            {
                peakX = value;
                RaisePropertyChanged("PeakX");
            }
        }

        public Rect LightRect
        {
            get { return lightRect; }
            set
            {
                lightRect = value;
                RaisePropertyChanged("LightRect");
            }
        }


        /// <summary>
        /// A reading at or above the peak restarts the 900 ms timer and hides the marker, since the
        /// bar itself reaches that LED; a lower reading shows it. Once the timer has run out, the
        /// peak drops to 0 and the next reading sets a new one. Time is checked only when a reading
        /// arrives.
        /// </summary>
        private void UpdatePeak(int led)
        {
            bool peakEnabled = false;
            if (peakPos <= led)
            {
                peakShutdownTime = DateTime.Now + (peakShutdownPeriod);
                peakPos = led;
            }
            else
            {
                peakEnabled = true;
            }

            if (peakShutdownTime <= DateTime.Now)
            {
                peakEnabled = false;
                peakPos = 0;
            }
            TurnPeak(peakEnabled);
        }

        private void TurnPeak(bool on)
        {
            // Positions beyond the LED count are ignored, leaving the marker as it was.
            if (peakPos < 0 || peakPos > ledCount) return;

            // A peak of 0 means no LED is lit, so there is nothing to mark.
            if (peakPos == 0) on = false;

            LedZone lz = null;
            if (on)
            {
                // peakPos counts lit LEDs, so the last lit LED has index peakPos-1, e.g. 40 gives
                // LED 39 in the yellow zone (36–55).
                lz = textureGenerator.GetLedZoneByPos(peakPos - 1);
                if (lz == null) on = false;
            }

            if (on)
            {
                PeakBrush = lz.PeakBrush;
                PeakVisibility = Visibility.Visible;
                PeakX = GetLightX(peakPos - 1);
            }
            else
            {
                PeakVisibility = Visibility.Hidden;
            }
        }

        private double GetLightX(int pos)
        {
            // Two pixels per LED (width plus gap) after one leading pixel; 72 gives 145, the
            // texture's full width.
            return (pos)*2 + 1;
        }

        private int LevelToLedNumber(int level)
        {
            // Clamps into 0–65535 before mapping.
            if (level < MIN_LEVEL)
            {
                level = MIN_LEVEL;
            }
            else if (level > MAX_LEVEL)
            {
                level = MAX_LEVEL;
            }

            try
            {
                return Math.Max(METER_SCALE_LOG10 ? GetLedsCountLog10(level) : GetLedsCountAnalog(level), 0);
            }
            catch
            {
                return 0;
            }
        }

        private int GetLedsCountLog10(int level)
        {
            // Divides by 6553 so that full scale comes at log10 = 1: level 6553 gives log10(2)*72
            // = 21; 65535 gives log10(11.0008)*72 ≈ 74, clamped to 72.
            int n = (int) (Math.Log10((level/6553.0) + 1)*ledCount);
            return n <= ledCount ? n : ledCount;
        }

        private int GetLedsCountAnalog(int level)
        {
            // Linear with rounding: 32768 gives 0.5*72+0.5 = 36.5, truncated to 36.
            int n = (int) ((level/65535.0)*ledCount + 0.5);
            return n <= ledCount ? n : ledCount;
        }
    }
}
