/*
 * Builds a tree of loggers: each GetLogger call makes a child whose context is built from its
 * parent's, optionally tagged with Module and Name. An event goes to the sender's handlers, then
 * up through each ancestor's.
 */
using SolbeVex.Common.Logging.Appender;

namespace SolbeVex.Common.Logging.Logger {
    public class InheritedContextLogger : BaseLogger {
        private readonly InheritedContextLogger parent;

        public InheritedContextLogger()
            : base(new LogContext(null)) {}

        private InheritedContextLogger(InheritedContextLogger parent)
            : base(new LogContext(parent.Context)) {
            this.parent = parent;
        }

        public override ILogger GetLogger() {
            return new InheritedContextLogger(this);
        }

        public override ILogger GetLogger(string moduleType) {
            var logger = new InheritedContextLogger(this);
            logger.Context["Module"] = moduleType;

            return logger;
        }

        public override ILogger GetLogger(string moduleType, string moduleName) {
            // Goes through the one-argument overload, so the child gets Module first and then
            // Name.
            var logger = GetLogger(moduleType);
            logger.Context["Name"] = moduleName;

            return logger;
        }
        public override ILogger GetLogger(object target) {
            return GetLogger(target.GetType().Name);
        }

        protected override void SendMessage(LogEvent logEvent) {
            LogHandlers.ForEach(handler => handler.HandleLogEvent(logEvent));

            if (parent == null) {
                return;
            }

            // Recursion stops at the root, whose parent is null, so a root handler sees events
            // from every descendant.
            parent.SendMessage(logEvent);
        }
    }
}
