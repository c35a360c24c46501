/*
 * Holds one mount's name, numeric id and enabled flag as change-notifying settings. Each setter
 * ignores an assignment equal to the current value; otherwise it logs the old and new values,
 * stores the value and passes its name constant to RaisePropertyChanged.
 */
using SolbeVex.Common.Logging;
using SolbeVex.Common.Logging.Logger;

namespace SolbeVex.StationManagerServer.Config
{
    public class MountConfig : Common.Config.ConfigBase
    {
        // Properties name for change notification
        public static string NameProperty = "Name";
        public static string IdProperty = "Id";
        public static string EnabledProperty = "Enabled";

        private string name;
        private int id;
        private bool enabled;

        public MountConfig(ILogger logger) : base(logger) {}

        public string Name
        {
            get { return name; }
            set
            {
                if ( this.name == value )
                {
                    return;
                }
                // The "Mount" context entry is updated before logging, so it already holds the new
                // name when the change message is written.
                Logger.Context["Mount"] = value;
                Logger.LogMessage("Name changed. old:{0} new:{1}", name, value);
                name = value;
                RaisePropertyChanged(NameProperty);
            }
        }

        public int Id
        {
            get { return id; }
            set
            {
                if ( this.id == value )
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
                if ( this.enabled == value )
                {
                    return;
                }
                Logger.LogMessage("Enabled changed. old:{0} new:{1}", enabled, value);
                enabled = value;
                RaisePropertyChanged(EnabledProperty);
            }
        }

        public override string ToString()
        {
            // Produces a label such as Mount (m1), or Mount () while Name is still null, since
            // string concatenation treats null as empty.
            return "Mount (" + Name + ")";
        }
    }
}
