/*
 * Builds a logger that writes to log files under a given folder, and optionally to the console.
 * The file appender is kept so that Dispose can release it.
 */
namespace SmConnect
{
    using System;
    using SolbeVex.Common.Logging.Appender;
    using SolbeVex.Common.Logging.Logger;

    public class LoggerFactory : IDisposable
    {
        /// <summary>
        /// Store a reference on appender so that we can manage its life cycle
        /// </summary>
        private LogFileAppender fileAppender;

        /// <summary>
        /// A relative logFolder such as "logs" is combined with the directory from
        /// AssemblyHelper.GetCurrentDirectory, and a rooted path is used unchanged. Each call
        /// replaces the stored appender.
        /// </summary>
        public ILogger CreateLogger(string logFolder, bool outputToConsole = false)
        {
            this.fileAppender = new LogFileAppender
                                    {
                                        PrefixFilename = "SmConnect",
                                        LogFolder = System.IO.Path.IsPathRooted(logFolder) ? logFolder :  System.IO.Path.Combine(SolbeVex.Common.AssemblyHelper.GetCurrentDirectory(), logFolder)
                                    };
            ILogger logger = new InheritedContextLogger();
            logger.AddLogHandler(this.fileAppender);

            if (outputToConsole)
            {
                logger.AddLogHandler(new ConsoleAppender());
            }
            return logger;
        }

        public void Dispose()
        {
            // Calling Dispose before any CreateLogger call does nothing.
            if (this.fileAppender == null)
            {
                return;
            }
            this.fileAppender.Dispose();
        }
    }
}
