/*
 * Holds one named service endpoint URI with change notification. Its setters skip equal values,
 * log old and new values, store the value and notify using its name constant.
 */
using System;
using SolbeVex.Common.Logging;
using SolbeVex.Common.Logging.Logger;

namespace SolbeVex.StationManagerServer.Config
{
    public class ServiceConfig : Common.Config.ConfigBase
    {
        private string name;
        private Uri serviceUri;

        // Properties name for change notification
        public static string NameProperty = "Name";
        public static string ServiceUriProperty = "ServiceUri";

        public ServiceConfig(ILogger logger) : base(logger) {}

        public string Name
        {
            get { return name; }
            set
            {
                if ( name == value )
                {
                    return;
                }
                // Context key "Service" receives the new name before the change is logged.
                Logger.Context["Service"] = value;
                Logger.LogMessage("Name changed. old:{0} new:{1}", name, value);
                name = value;
                RaisePropertyChanged(NameProperty);
            }
        }

        public Uri ServiceUri
        {
            get { return serviceUri; }
            set
            {
                // Uri == compares the URIs by value, so an equal Uri built separately causes no
                // log and no notification.
                if ( serviceUri == value )
                {
                    return;
                }

                Logger.LogMessage("ServiceUri changed. old:{0} new:{1}", serviceUri, value);
                serviceUri = value;
                RaisePropertyChanged(ServiceUriProperty);
            }
        }

        /// <summary>
        /// Plain auto-property: changing it neither logs nor raises a change notification, unlike
        /// Name and ServiceUri.
        /// </summary>
        public bool IsConfigOverride { get; set; }

        public override string ToString()
        {
            return "Service (" + Name + ")";
        }
    }
}
