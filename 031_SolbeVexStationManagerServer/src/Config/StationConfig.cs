/*
 * Holds one station's credentials, id, state flags, its mounts and its own logging settings. The
 * constructor gives each station a fresh LoggingConfig and an empty mount collection. Adds and
 * removes on that collection are forwarded to OnLoggingCollectionChanged under MountsProperty.
 * Scalar setters skip equal values, log the change and pass their name constant to
 * RaisePropertyChanged.
 */
using System.Collections.ObjectModel;
using SolbeVex.Common.Logging.Logger;

namespace SolbeVex.StationManagerServer.Config
{
    public class StationConfig : Common.Config.ConfigBase
    {
        private string name;
        private string password;
        private int id;
        private bool enabled;
        private bool active;

        // Properties name for change notification
        public static string NameProperty = "Name";
        public static string PasswordProperty = "Password";
        public static string IdProperty = "Id";
        public static string EnabledProperty = "Enabled";
        public static string ActiveProperty = "Active";
        public static string MountsProperty = "Mounts";

        public StationConfig(ILogger logger) : base(logger)
        {
            // Each station gets its own LoggingConfig, built with a logger obtained from this
            // station's Logger. GetLoggingConfigs in StationManagerConfig maps every mount of the
            // station to this one instance.
            Logging = new LoggingConfig(Logger.GetLogger());
            Mounts = new ObservableCollection<MountConfig>();
            // The handler is attached to this collection instance. Mounts has a private setter, so
            // outside code cannot swap in a collection that lacks the handler.
            Mounts.CollectionChanged += (s, e) => OnLoggingCollectionChanged(s, e, MountsProperty);
        }

        public string Name
        {
            get { return name; }
            set
            {
                if ( name == value )
                {
                    return;
                }
                Logger.Context["Station"] = value;
                Logger.LogMessage("Name changed. old:{0} new:{1}", name, value);
                name = value;
                RaisePropertyChanged(NameProperty);
            }
        }

        public string Password
        {
            get { return password; }
            set
            {
                if ( password == value )
                {
                    return;
                }
                // Only the fact of the change is logged, never the old or new password text.
                Logger.LogMessage("Password changed");
                password = value;
                RaisePropertyChanged(PasswordProperty);
            }
        }

        public int Id
        {
            get { return id; }
            set
            {
                if ( id == value )
                {
                    return;
                }
                Logger.LogMessage("Id changed. old:{0} new:{1}", id, value);
                id = value;
                RaisePropertyChanged(IdProperty);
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

        public bool Active
        {
            get { return active; }
            set
            {
                if ( active == value )
                {
                    return;
                }
                Logger.LogMessage("Active changed. old:{0} new:{1}", active, value);
                active = value;
                RaisePropertyChanged(ActiveProperty);
            }
        }

        /// <summary>
        /// Changes to a single MountConfig's own properties do not raise this collection's
        /// CollectionChanged; only adds, removes, replaces, moves and resets do.
        /// </summary>
        public ObservableCollection<MountConfig> Mounts { get; private set; }

        public LoggingConfig Logging { get; private set; }

        public override string ToString()
        {
            return "Station (" + Name + ")";
        }
    }
}
