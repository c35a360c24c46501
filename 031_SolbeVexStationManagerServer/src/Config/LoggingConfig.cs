/*
 * Holds a station's logging settings: report delay bounds and factor, file size limit, filter
 * level and two flags. Every setter skips values equal to the current one. Otherwise it logs old
 * and new values, stores the value and passes the matching name constant to RaisePropertyChanged.
 * ReportDelayFactor also refuses values below 1 without notifying.
 */
using System;
using SolbeVex.Common.Logging;
using SolbeVex.Common.Logging.Logger;
using SolbeVex.StationManagerServer.Config.Local;

namespace SolbeVex.StationManagerServer.Config
{
    public class LoggingConfig : Common.Config.ConfigBase
    {
        public const string MinDelayProperty = "MinReportDelay";
        public const string MaxDelayProperty = "MaxReportDelay";
        public const string DelayFactorProperty = "ReportDelayFactor";
        public const string MaxFileSizeProperty = "MaxFileSize";
        public const string FilterLevelProperty = "FilterLevel";
        public const string UseMsInfoProperty = "IncludeMsInfo";
        public const string EnabledProperty = "Enabled";

        /// <summary>
        /// These values apply until a setter runs: 15 seconds minimum, one day maximum and a factor
        /// of 1. The fields below start at their type defaults (0, the enum's zero value, false).
        /// </summary>
        private TimeSpan minReportDelay = TimeSpan.FromSeconds(15);
        private TimeSpan maxReportDelay = TimeSpan.FromDays(1);
        private int reportDelayFactor = 1;

        private int maxFileSize;
        private LogMessageType filterLevel;
        private bool useMsInfo;
        private bool enabled;

        public LoggingConfig(ILogger logger) : base(logger) { }

        public TimeSpan MinReportDelay
        {
            get { return minReportDelay; }
            set
            {
                // TimeSpan compares by tick count, so equal durations built differently, such as
                // 60 seconds and 1 minute, count as no change.
                if ( minReportDelay == value )
                {
                    return;
                }

                Logger.LogMessage("MinReportDelay changed. old:{0} new:{1}", minReportDelay, value);
                minReportDelay = value;
                RaisePropertyChanged(MinDelayProperty);
            }
        }

        public TimeSpan MaxReportDelay
        {
            get { return maxReportDelay; }
            set
            {
                if ( maxReportDelay == value )
                {
                    return;
                }

                Logger.LogMessage("MaxReportDelay changed. old:{0} new:{1}", maxReportDelay, value);
                maxReportDelay = value;
                RaisePropertyChanged(MaxDelayProperty);
            }
        }

        public int ReportDelayFactor
        {
            get { return reportDelayFactor; }
            set
            {
                if ( reportDelayFactor == value )
                {
                    return;
                }

                // Values of 0 or less are refused, which keeps the factor at 1 or more since it
                // starts at 1. With a factor of 3, assigning 0 logs the refusal and leaves 3 in
                // place, with no change notification.
                if ( value < 1 )
                {
                    // The format uses {0} in both places for the refused value and {1} for the
                    // kept one, matching the argument order value, reportDelayFactor.
                    Logger.LogMessage("ReportDelayFactor was set to a value smaller than 1 ({0}). Change was ignored. old:{1} new:{0}", value, reportDelayFactor);
                    return;
                }

                Logger.LogMessage("ReportDelayFactor changed. old:{0} new:{1}", reportDelayFactor, value);
                reportDelayFactor = value;
                RaisePropertyChanged(DelayFactorProperty);
            }
        }

        public int MaxFileSize
        {
            get { return maxFileSize; }
            set
            {
                if ( maxFileSize == value )
                {
                    return;
                }

                Logger.LogMessage("MaxFileSize changed. old:{0} new:{1}", maxFileSize, value);
                maxFileSize = value;
                RaisePropertyChanged(MaxFileSizeProperty);
            }
        }

        public LogMessageType FilterLevel
        {
            get { return filterLevel; }
            set
            {
                if ( filterLevel == value )
                {
                    return;
                }

                Logger.LogMessage("Level changed. old:{0} new:{1}", filterLevel.ToString(), value);
                filterLevel = value;
                RaisePropertyChanged(FilterLevelProperty);
            }
        }

        /// <summary>
        /// The public name IncludeMsInfo is backed by useMsInfo and reported through
        /// UseMsInfoProperty, whose value is the public name "IncludeMsInfo".
        /// </summary>
        public bool IncludeMsInfo
        {
            get { return useMsInfo; }
            set
            {
                if ( useMsInfo == value )
                {
                    return;
                }

                Logger.LogMessage("IncludeMsInfo changed. old:{0} new:{1}", useMsInfo, value);
                useMsInfo = value;
                RaisePropertyChanged(UseMsInfoProperty);
            }
        }

        public bool Enabled
        {
            get { return enabled; }
            set
            {
                if ( enabled == value )
                {
                    return;
                }

                Logger.LogMessage("Enabled changed. old:{0} new:{1}", enabled, value);
                enabled = value;
                RaisePropertyChanged(EnabledProperty);
            }
        }

        /// <summary>
        /// Returns a fixed label, unlike the named configs whose labels include their Name.
        /// </summary>
        public override string ToString()
        {
            return "Logging";
        }
    }
}
