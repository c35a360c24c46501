/*
 * Holds one add-in's name, version and package location as change-notifying settings on top of
 * ConfigBase. Each setter returns early when the new value equals the current one. Otherwise it
 * logs the old and new values at DEBUG, stores the value and passes its name constant to
 * RaisePropertyChanged, so a notification follows only a real change.
 */
using System;
using SolbeVex.Common.Logging;
using SolbeVex.Common.Logging.Logger;

namespace SolbeVex.StationManagerServer.Config
{
    public class AddInConfig : Common.Config.ConfigBase
    {
        private string name;
        private Version version;
        private Uri packageUri;

        // Properties name for change notification
        public static string NameProperty = "Name";
        public static string VersionProperty = "Version";
        public static string PackageUriProperty = "PackageUri";

        public AddInConfig(ILogger logger) : base(logger) {}

        public string Name
        {
            get { return name; }
            set
            {
                if ( this.name == value )
                {
                    return;
                }

                // The context entry is set before the log call, so it already holds the new name
                // when the change message is written.
                Logger.Context["AddIn"] = value;
                Logger.LogMessage("Name changed. old:{0} new:{1}", LogMessageType.DEBUG, name, value);
                name = value;
                RaisePropertyChanged(NameProperty);
            }
        }

        public Version Version
        {
            get { return version; }
            set
            {
                // System.Version overloads == to compare component values, so an equal but
                // separately built Version counts as no change.
                if ( this.version == value )
                {
                    return;
                }
                Logger.LogMessage("Version changed. old:{0} new:{1}", LogMessageType.DEBUG, version, value);
                version = value;
                RaisePropertyChanged(VersionProperty);
            }
        }

        public Uri PackageUri
        {
            get { return packageUri; }
            set
            {
                if ( this.packageUri == value )
                {
                    return;
                }
                Logger.LogMessage("PackageUri changed. old:{0} new:{1}", LogMessageType.DEBUG, packageUri, value);
                packageUri = value;
                RaisePropertyChanged(PackageUriProperty);
            }
        }

        public override string ToString()
        {
            return "AddIn (" + Name + ")";
        }
    }
}
