/*
 * Holds one mount's multiplexer statistics for data binding. Every property except OutputType
 * stores its value and raises PropertyChanged through the base notifier, but only when the new
 * value differs. WcfToModelAdapter can therefore copy every field on each update, and bound views
 * are notified of real changes only.
 */
using SolbeVex.Common.Observer;
using System;

namespace SolbeVex.MediaProxy.UI.Models
{
    public class MediaMultiplexer : PropertyChangedNotifier
    {
        /// <summary>
        /// Delay correction in whole milliseconds. The adapter fills it from a TimeSpan by
        /// truncating TotalMilliseconds, so 1.5 s arrives as 1500.
        /// </summary>
        private int cuePointCorrectionDelay;
        private int cuePointsSent;
        private DateTime internalTime;
        private TimeSpan machineDriftTime;
        private TimeSpan mediaDriftTime;
        private string nowPlayingUrl;
        private string cuepointType;
        private string adLookupUrl;

        /// <summary>
        /// A plain auto-property: setting it raises no PropertyChanged, so views bound to it are
        /// not refreshed when it changes.
        /// </summary>
        public string OutputType { get; set; }

        public TimeSpan MediaDriftTime
        {
            get => mediaDriftTime;
            set
            {
                // TimeSpan values compare by ticks, so a drift that is re-sent unchanged causes no
                // notification.
                if (mediaDriftTime == value)
                {
                    return;
                }

                mediaDriftTime = value;
                RaisePropertyChanged(nameof(MediaDriftTime));
            }
        }

        public DateTime InternalTime
        {
            get => internalTime;
            set
            {
                // DateTime equality compares ticks only, so a value that differs just in Kind
                // counts as unchanged and raises nothing.
                if (internalTime == value)
                {
                    return;
                }

                internalTime = value;
                RaisePropertyChanged(nameof(InternalTime));
            }
        }

        public TimeSpan MachineDriftTime
        {
            get => machineDriftTime;

            set
            {
                if (machineDriftTime == value)
                {
                    return;
                }

                machineDriftTime = value;
                RaisePropertyChanged(nameof(MachineDriftTime));
            }
        }

        public string NowPlayingUrl
        {
            get => nowPlayingUrl;
            set
            {
                // Strings compare by value and null equals null, so an unchanged URL, or null
                // replacing null, raises nothing.
                if (nowPlayingUrl == value)
                {
                    return;
                }

                nowPlayingUrl = value;
                RaisePropertyChanged(nameof(NowPlayingUrl));
            }
        }

        public string AdLookupUrl
        {
            get => adLookupUrl;
            set
            {
                if (adLookupUrl == value)
                {
                    return;
                }

                adLookupUrl = value;
                RaisePropertyChanged(nameof(AdLookupUrl));
            }
        }

        public string CuepointType
        {
            get => cuepointType;
            set
            {
                if (cuepointType == value)
                {
                    return;
                }

                cuepointType = value;
                RaisePropertyChanged(nameof(CuepointType));
            }
        }

        public int CuePointCorrectionDelay
        {
            get => cuePointCorrectionDelay;
            set
            {
                if (cuePointCorrectionDelay == value)
                {
                    return;
                }

                cuePointCorrectionDelay = value;
                RaisePropertyChanged(nameof(CuePointCorrectionDelay));
            }
        }

        public int CuePointsSent
        {
            get => cuePointsSent;
            set
            {
                if (cuePointsSent == value)
                {
                    return;
                }

                cuePointsSent = value;
                RaisePropertyChanged(nameof(CuePointsSent));
            }
        }
    }
}
