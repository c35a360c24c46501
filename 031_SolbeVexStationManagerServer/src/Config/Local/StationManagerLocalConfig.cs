/*
 * Serialization model for the locally stored station manager settings, read and written with
 * XmlSerializer. Each scalar setting has a companion XxxSpecified flag that its setter turns on.
 * XmlSerializer treats a public bool named this way as deciding whether the value is written, so
 * settings never assigned are left out of the output. LocalConfigMapper checks the same flags when
 * applying a file, so absent elements do not overwrite current values.
 */
namespace SolbeVex.StationManagerServer.Config.Local
{
    using System;
    using System.Collections.Generic;
    using System.Xml.Serialization;

    public partial class StationManagerLocalConfig
    {
        /// <summary>
        /// Both lists start empty, so an object built in code can be filled and serialized without
        /// null checks.
        /// </summary>
        public StationManagerLocalConfig()
        {
            Services = new List<ServiceConfig>();
            Stations = new List<StationConfig>();
        }

        private string distFilesUri;
        [XmlElement("distfiles-uri")]
        public string DistFilesUri
        {
            get { return distFilesUri; }
            // Assigning any value, even null, marks the setting as present.
            set
            {
                distFilesUri = value;
                DistFilesUriSpecified = true;
            }
        }

        /// <summary>
        /// Not written as its own element. It only decides whether distfiles-uri is emitted, and it
        /// becomes true when that element is read through the setter.
        /// </summary>
        [XmlIgnore]
        public bool DistFilesUriSpecified { get; set; }

        /// <summary>
        /// Seconds as a double. A negative value is mapped by LocalConfigMapper to an infinite
        /// span.
        /// </summary>
        private double downloadTimeoutSec;
        [XmlElement("download-timeout-sec")]
        public double DownloadTimeoutSec
        {
            get { return downloadTimeoutSec; }
            set
            {
                downloadTimeoutSec = value;
                DownloadTimeoutSecSpecified = true;
            }
        }

        [XmlIgnore]
        public bool DownloadTimeoutSecSpecified { get; set; }

        private double problemTimeoutSec;
        [XmlElement("problem-timeout-sec")]
        public double ProblemTimeoutSec
        {
            get { return problemTimeoutSec; }
            set
            {
                problemTimeoutSec = value;
                ProblemTimeoutSecSpecified = true;
            }
        }

        [XmlIgnore]
        public bool ProblemTimeoutSecSpecified { get; set; }

        private double errorTimeoutSec;
        [XmlElement("error-timeout-sec")]
        public double ErrorTimeoutSec
        {
            get { return errorTimeoutSec; }
            set
            {
                errorTimeoutSec = value;
                ErrorTimeoutSecSpecified = true;
            }
        }

        [XmlIgnore]
        public bool ErrorTimeoutSecSpecified { get; set; }

        /// <summary>
        /// Period in hours, converted with TimeSpan.FromHours on load, so 1.5 means 90 minutes.
        /// </summary>
        private double sysInfoServiceNotifyPeriodHour;
        [XmlElement("sysinfo-service-notify-period-hour")]
        public double SysInfoServiceNotifyPeriodHour
        {
            get { return sysInfoServiceNotifyPeriodHour; }
            set
            {
                sysInfoServiceNotifyPeriodHour = value;
                SysInfoServiceNotifyPeriodHourSpecified = true;
            }
        }

        [XmlIgnore]
        public bool SysInfoServiceNotifyPeriodHourSpecified { get; set; }

        /// <summary>
        /// Period in seconds, converted with TimeSpan.FromSeconds on load.
        /// </summary>
        private double eventServicePollingPeriodSeconds;
        [XmlElement("event-service-polling-period-seconds")]
        public double EventServicePollingPeriodSeconds
        {
            get { return eventServicePollingPeriodSeconds; }
            set
            {
                eventServicePollingPeriodSeconds = value;
                EventServicePollingPeriodSecondsSpecified = true;
            }
        }

        [XmlIgnore]
        public bool EventServicePollingPeriodSecondsSpecified { get; set; }

        /// <summary>
        /// Assigning 0 still marks the limit as present, so it is written out.
        /// </summary>
        private int connectionLimit;
        [XmlElement("connection-limit")]
        public int ConnectionLimit
        {
            get { return connectionLimit; }
            set
            {
                connectionLimit = value;
                ConnectionLimitSpecified = true;
            }
        }

        [XmlIgnore]
        public bool ConnectionLimitSpecified { get; set; }

        /// <summary>
        /// Service entry stored as name and svcurl attributes. svcurl must be an absolute URI,
        /// because the mapper builds it with new Uri(string), which rejects relative text.
        /// </summary>
        [Serializable]
        public class ServiceConfig
        {
            [XmlAttribute("name")]
            public string Name { get; set; }

            [XmlAttribute("svcurl")]
            public string ServiceUri { get; set; }
        }

        /// <summary>
        /// Station entry with name, password and active stored as attributes.
        /// </summary>
        [Serializable]
        public class StationConfig
        {
            [XmlAttribute("name")]
            public string Name { get; set; }

            [XmlAttribute("password")]
            public string Password { get; set; }

            /// <summary>
            /// Stays false when the active attribute is absent, and the local mapper then treats
            /// the station as active.
            /// </summary>
            [XmlIgnore]
            public bool ActiveSpecified { get; set; }

            private bool active;
            [XmlAttribute("active")]
            public bool Active
            {
                get { return active; }
                set
                {
                    active = value;
                    ActiveSpecified = true;
                }
            }
        }
    }
}
