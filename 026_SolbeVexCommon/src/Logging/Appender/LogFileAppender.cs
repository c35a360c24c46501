/*
 * Appends formatted log events to one text file per local day, named prefix plus "-Log-" plus the
 * yyyy-MM-dd date, in a "logfiles" folder under AssemblyHelper.GetCurrentDirectory. The folder is
 * created on the caller's thread, but each append is queued to a background AsyncActionQueue. An
 * hourly timer, and every assignment of PrefixFilename, trims the folder to the newest files for
 * the current prefix. Dispose stops the timer and disposes the queue.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using SolbeVex.Common.Async;
using SolbeVex.Common.Logging.Formatter;

namespace SolbeVex.Common.Logging.Appender {
    public class LogFileAppender : ILogHandler, IDisposable {
        /// <summary>
        /// Number of matching log files CleanLog leaves behind, counted by last write time.
        /// </summary>
        private const int NUM_FILES_TO_KEEP = 30;

        private readonly Timer logCleanTimer;
        private string prefixFilename;

        private readonly AsyncActionQueue asyncFileWriter;

        public LogFileAppender() {
            prefixFilename = "Unknown";
            LogFolder = Path.Combine(AssemblyHelper.GetCurrentDirectory(), "logfiles");

            // Clean up old log files every hour.
            logCleanTimer = new Timer(LogCleanTimerElapsed);
            // The first cleanup runs one hour after construction, not at once, and then hourly on
            // a thread-pool thread.
            logCleanTimer.Change(TimeSpan.FromHours(1), TimeSpan.FromHours(1));

            asyncFileWriter = new AsyncActionQueue {
                IsBackground = true,
                Name = "LogFileAppender's async file writer"
            };
            asyncFileWriter.Start();

            LogEventFormatter = new DefaultLogEventFormatter();
        }

        public void Dispose() {
            logCleanTimer.Dispose();
            asyncFileWriter.Dispose();
        }

        public string LogFolder { get; set; }
        public string PrefixFilename {
            get { return prefixFilename; }
            set {
                prefixFilename = value;
                // Pruning runs at once with the new prefix's pattern, so files under an old prefix
                // are left alone.
                CleanLog();
            }
        }

        public ILogEventFormatter LogEventFormatter { get; set; }

        public List<string> GetFilesBetween(DateTime start, DateTime end) {
            var logFiles = new List<string>();
            var date = start;

            // Steps one day at a time and keeps start's time of day. With start at 10:00 and end
            // two days later at 09:00, the third step is past end, so only two days are checked.
            // Days with no file are skipped.
            while (date <= end) {
                var logFileName = Path.Combine(LogFolder, PrefixFilename + "-Log-" + GetFilenameFromDate(date) + ".txt");
                date = date.AddDays(1);

                if (File.Exists(logFileName)) {
                    logFiles.Add(logFileName);
                }
            }

            return logFiles;
        }

        public void WriteHeader(string header) {
            Write(header, GetFilenameFromDate(DateTime.Now));
        }

        public void HandleLogEvent(LogEvent e) {
            // The file is picked from the event's own timestamp rather than the write time, so a
            // queued event keeps its day.
            Write(LogEventFormatter.FormatLogEvent(e), GetFilenameFromDate(e.TimeStamp));
        }

        private void Write(string message, string logFileName) {
            var filename = PrefixFilename + "-Log-" + logFileName + ".txt";
            var fullLogFilePath = Path.Combine(LogFolder, filename);

            try {
                if (Directory.Exists(LogFolder) == false) {
                    Directory.CreateDirectory(LogFolder);
                }

                // Only failures up to and including the enqueue reach the catch below; an error in
                // the append itself happens later, on the queue's thread.
                asyncFileWriter.Enqueue(() => WriteLogLine(fullLogFilePath, message));
            }
            catch {
                //Logging our own exceptions is pointless. The only concevable use case would be an attempt to write to a network location which won't be accessible.
                //We want to catch that.
            }
        }

        private void WriteLogLine(string filePath, string message) {
            // AppendText creates the file if it is absent, and the using closes it after each
            // line, so no handle stays open between writes.
            using (var file = File.AppendText(filePath)) {
                file.WriteLine(message);
            }
        }

        private void LogCleanTimerElapsed(object o) {
            CleanLog();
        }

        private void CleanLog() {
            try {
                if (!Directory.Exists(LogFolder)) {
                    return;
                }

                var logFolder = new DirectoryInfo(LogFolder);

                string searchPattern = PrefixFilename + "-Log-????-??-??.txt";
                var logFiles = new List<FileInfo>(logFolder.GetFiles(searchPattern));
                // For example, 33 matching files give 3 deletions and 30 or fewer give none; the
                // sort then puts those 3 oldest first for GetRange.
                int filesToDelete = logFiles.Count - NUM_FILES_TO_KEEP;

                if (filesToDelete <= 0) {
                    return;
                }

                // Sorts by ascending file last modified time.
                logFiles.Sort((src, dest) => src.LastWriteTime.CompareTo(dest.LastWriteTime));

                logFiles.GetRange(0, filesToDelete).ForEach(file => file.Delete());
            }
            catch {
                //Logging our own exceptions is pointless. The only concevable use case would be an attempt to write to a network location which won't be accessible.
                //We want to catch that.
            }
        }

        private string GetFilenameFromDate(DateTime date) {
            // Invariant culture fixes the digits and dashes, so the names match the "????-??-??"
            // pattern in CleanLog.
            return date.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
    }
}
