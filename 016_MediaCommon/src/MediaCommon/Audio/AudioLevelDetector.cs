using System;
using MediaCommon.Events;
using SolbeVex.Common.Observer;

namespace MediaCommon.Audio
{
    /// <summary>
    /// Watches the peak level of 16-bit PCM against thresholds given as ratios of full scale:
    /// below DeadAirThreshold is dead air, below LowLevelThreshold a low level, at or above
    /// ClippingThreshold clipping (each only while enabled), anything else on air. A condition
    /// becomes the Status once it has lasted AlertTimeout of audio; on air is reported at once.
    /// Status changes are raised through PropertyChanged.
    /// </summary>
    public class AudioLevelDetector : PropertyChangedNotifier
    {
        private readonly object syncRoot = new object();
        private AudioLevelStatus status;
        private AudioLevelStatus condition;
        private TimeSpan conditionLength;

        public bool DeadAirDetectionEnabled { get; set; }

        public double DeadAirThreshold { get; set; }

        public bool LowLevelDetectionEnabled { get; set; }

        public double LowLevelThreshold { get; set; }

        public bool ClippingDetectionEnabled { get; set; }

        public double ClippingThreshold { get; set; }

        public TimeSpan AlertTimeout { get; set; }

        public AudioLevelStatus Status
        {
            get { return status; }
            private set
            {
                if (status == value)
                {
                    return;
                }

                status = value;
                RaisePropertyChanged("Status");
            }
        }

        public void OnAudioSample(object sender, SampleEventArgs<AudioFormat> e)
        {
            if (e.Format == null || e.Format.Bits != 16)
            {
                return;
            }

            var peak = 0;
            for (var offset = 0; offset + 1 < e.DataLength; offset += 2)
            {
                peak = Math.Max(peak, Math.Abs((int)(short)(e.Data[offset] | e.Data[offset + 1] << 8)));
            }

            var level = peak / 32768.0;
            var found = ClippingDetectionEnabled && level >= ClippingThreshold ? AudioLevelStatus.Clipping
                      : DeadAirDetectionEnabled && level < DeadAirThreshold ? AudioLevelStatus.DeadAir
                      : LowLevelDetectionEnabled && level < LowLevelThreshold ? AudioLevelStatus.LowLevel
                      : AudioLevelStatus.OnAir;

            AudioLevelStatus report;
            lock (syncRoot)
            {
                conditionLength = found == condition ? conditionLength + e.Duration : e.Duration;
                condition = found;
                report = found == AudioLevelStatus.OnAir || conditionLength >= AlertTimeout ? found : status;
            }

            Status = report;
        }
    }
}
