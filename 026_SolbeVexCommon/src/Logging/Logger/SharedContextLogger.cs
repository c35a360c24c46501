/*
 * One logger whose GetLogger overloads return itself and overwrite Module and Name in its single
 * context, so the latest call tags later events from every holder.
 */
using SolbeVex.Common.Logging.Appender;

namespace SolbeVex.Common.Logging.Logger {
    public class SharedContextLogger : BaseLogger {
        public SharedContextLogger()
            : base(new LogContext(null)) {}

        public override ILogger GetLogger() {
            return this;
        }

        public override ILogger GetLogger(string moduleType) {
            // A Name set by an earlier call stays in place.
            Context["Module"] = moduleType;

            return this;
        }

        public override ILogger GetLogger(string moduleType, string moduleName) {
            Context["Module"] = moduleType;
            Context["Name"] = moduleName;

            return this;
        }

        public override ILogger GetLogger(object target) {
            return GetLogger(target.GetType().Name);
        }

        protected override void SendMessage(LogEvent logEvent) {
            LogHandlers.ForEach(handler => handler.HandleLogEvent(logEvent));
        }
    }
}
