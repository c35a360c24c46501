/*
 * Sends a station's log files as notifications. SendLogs looks up the station's logging settings,
 * collects the host's log files and each loaded add-in's files for a date range, and hands each
 * file to its own asynchronous send. Each send gzips the file into parts no larger than the
 * station's MaxFileSize and dispatches one notification per part, with the file's first 20 lines
 * as the message text. All public properties must be set before SendLogs is called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using SolbeVex.Common.Logging;
using SolbeVex.Common.Logging.Appender;
using SolbeVex.Common.Logging.Logger;
using SolbeVex.Common.Threading;
using SolbeVex.StationManagerServer.Config;
using StationManagerCommonLibs.Services;

namespace SolbeVex.StationManagerServer
{
    public class LogUploader
    {
        public ILogger Logger { get; set; }
        public StationManagerConfig Config { get; set; }
        public LogFileAppender LogFileAppender { get; set; }
        public AddInsController AddInsController { get; set; }
        public NotificationDispatcher NotificationDispatcher { get; set; }

        public void SendLogs(string stationName, DateTime startDate, DateTime endDate)
        {
            LoggingConfig stationConfig;
            using (new ReaderLock(Config.SyncRoot))
            {
                // Station names match exactly; when names repeat, the first match wins.
                stationConfig = Config.Stations.Where(s => s.Name == stationName).Select(s => s.Logging).FirstOrDefault();
            }
            // Unknown stations are skipped without any error.
            if (stationConfig == null)
            {
                return;
            }
            List<string> filesToSend = LogFileAppender.GetFilesBetween(startDate, endDate);
            // Host log files come first, then each add-in's files.
            filesToSend.AddRange(AddInsController.GetLogFilesBetween(startDate, endDate));
            foreach (string file in filesToSend)
            {
                SendFile(file, stationName, stationConfig);
            }
        }

        public void SendFile(string path, string station, LoggingConfig stationConfig)
        {
            // Each file goes out on its own thread-pool call, so SendLogs returns before any
            // sending finishes and files may be sent in any order.
            Action<string, string, LoggingConfig> sender = SendFileAsync;
            sender.BeginInvoke(path, station, stationConfig, null, null);
        }

        private void SendFileAsync(string path, string station, LoggingConfig stationConfig)
        {
            try
            {
                Logger.LogMessage("Sending file: " + path);
                var file = File.ReadAllText(path);
                var message = GetLines(file, 20);
                var attachments = CompressAndSplit(file, stationConfig.MaxFileSize);
                for (int i = 0; i < attachments.Count; i++)
                {
                    // The first part is named <name>.gz, then <name>.Part1.gz, <name>.Part2.gz and
                    // so on; every part carries the same 20-line message.
                    var partNumber = i == 0 ? string.Empty : ".Part" + i;
                    var fileExtra = new[]
                    {
                        new KeyValuePair<string, string>("filename", System.IO.Path.GetFileNameWithoutExtension(path) + partNumber + ".gz"),
                        new KeyValuePair<string, string>("mimetype", "application / x - gzip")
                    };
                    NotificationDispatcher.SendNotification("logging", "error", message, station, string.Empty, attachments[i], fileExtra);
                }
            }
            catch (Exception problem)
            {
                // Any failure, an unsplittable file included, is logged and ends only this file's
                // send; parts already dispatched stay sent.
                Logger.LogMessage("Failed sending log file: " + path, LogMessageType.ERROR, problem);
            }
        }

        /// <summary>
        /// Stops early when the text has fewer lines; each kept line ends with Environment.NewLine.
        /// </summary>
        private string GetLines(string message, int lines)
        {
            StringBuilder result = new StringBuilder();
            using (StringReader reader = new StringReader(message))
            {
                for (int i = 0; i < lines; i++)
                {
                    var lineOrNull = reader.ReadLine();
                    if (lineOrNull == null) break;
                    result.AppendLine(lineOrNull);
                }
            }
            return result.ToString();
        }

        /// <summary>
        /// Each pass first tries the chunk size that last worked, capped at the remaining bytes.
        /// Empty input gives an empty list, and then no notification is sent.
        /// </summary>
        private IList<byte[]> CompressAndSplit(string message, int maxFileSize)
        {
            byte[] toBeCompressed = Encoding.UTF8.GetBytes(message);
            var result = new List<byte[]>();
            int offset = 0;
            int nbOfByte = toBeCompressed.Length;
            while (offset < toBeCompressed.Length)
            {
                nbOfByte = Math.Min(nbOfByte, toBeCompressed.Length - offset);
                using (var memoryStream = new MemoryStream())
                {
                    using (var zip = new GZipStream(memoryStream, CompressionMode.Compress, leaveOpen: true))
                    {
                        zip.Write(toBeCompressed, offset, nbOfByte);
                        zip.Close();

                        var fileSize = memoryStream.Length;
                        if (fileSize > maxFileSize)
                        {
                            int previousNbOfByte = nbOfByte;
                            // Example: 1,000,000 bytes compressing to 200,000 with a 50,000 limit
                            // give 1,000,000 × 0.9 / 200,000 × 50,000 = 225,000 bytes to try next;
                            // the 0.9 aims ten percent under the limit.
                            nbOfByte = (int) ((nbOfByte * 0.9 / fileSize) * maxFileSize);
                            if (nbOfByte <= 0)
                            {
                                throw new InvalidDataException("Log data cannot be split under the maximum file size.");
                            }
                            // The cut moves forward to just after the next line feed (byte 10),
                            // but only if the chunk then stays smaller than the attempt that
                            // failed; a chunk still too large is shrunk again on the next pass.
                            int linePos = Array.IndexOf(toBeCompressed, (byte) 010, offset + nbOfByte) + 1;
                            if (linePos > 0 && linePos - offset < previousNbOfByte)
                            {
                                nbOfByte = linePos - offset;
                            }
                        }
                        else
                        {
                            result.Add(memoryStream.ToArray());
                            offset += nbOfByte;
                        }
                    }
                }
            }
            return result;
        }
    }
}
