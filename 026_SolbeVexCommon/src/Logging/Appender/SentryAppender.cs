using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using SolbeVex.Common.Logging.Sentry;

namespace SolbeVex.Common.Logging.Appender
{
    /// <summary>
    /// Sends events to the Sentry server named by FilterSettings.SentryUrl (the "sentry" service
    /// provisioning gives); with no settings or no URL it sends nothing. Events of a mount that
    /// has a filter go when the filter is enabled and the event is at least its MinLevel; other
    /// events go when they are errors or worse. A URL with user info is taken as a Sentry DSN
    /// (http://key:secret@host/project) and events go to its store endpoint; any other URL gets
    /// the events posted to it as they are.
    /// </summary>
    public class SentryAppender : ILogHandler
    {
        private static readonly string[] levelNames = { "debug", "debug", "info", "warning", "error", "fatal" };

        private readonly string component;

        public SentryAppender(string component)
        {
            this.component = component;
        }

        public SentryConfig FilterSettings { get; set; }

        public void HandleLogEvent(LogEvent e)
        {
            var settings = FilterSettings;
            if (settings == null || string.IsNullOrEmpty(settings.SentryUrl) || !IsWanted(settings, e))
                return;

            var body = ToJson(e);
            // Sent off the logging thread; a failed send is dropped, as logging it would loop back here.
            ThreadPool.QueueUserWorkItem(state => Send(settings.SentryUrl, body));
        }

        private static bool IsWanted(SentryConfig settings, LogEvent e)
        {
            string mount;
            LogFilterConfig filter;
            if (e.Context != null && e.Context.TryGetValue("Mount", out mount) && mount != null &&
                settings.MountFilters != null && settings.MountFilters.TryGetValue(mount, out filter) && filter != null)
            {
                return filter.Enabled && e.MessageType >= filter.MinLevel;
            }
            return e.MessageType >= LogMessageType.Error;
        }

        private string ToJson(LogEvent e)
        {
            var level = (int)e.MessageType;
            var json = new StringBuilder("{");
            json.Append("\"event_id\":").Append(Quote(Guid.NewGuid().ToString("N")));
            json.Append(",\"timestamp\":").Append(Quote(e.TimeStamp.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)));
            json.Append(",\"level\":").Append(Quote(level >= 0 && level < levelNames.Length ? levelNames[level] : "error"));
            json.Append(",\"logger\":").Append(Quote(component));
            json.Append(",\"platform\":\"csharp\"");
            json.Append(",\"server_name\":").Append(Quote(Environment.MachineName));
            json.Append(",\"message\":").Append(Quote(e.Message));
            json.Append(",\"tags\":{").Append(string.Join(",", (e.Context ?? new System.Collections.Generic.Dictionary<string, string>())
                                                              .Select(c => Quote(c.Key) + ":" + Quote(c.Value)))).Append("}");
            json.Append(",\"extra\":{\"process_id\":").Append(e.ProcessId).Append(",\"thread_id\":").Append(e.ThreadId);
            if (e.ExceptionText != null)
                json.Append(",\"exception\":").Append(Quote(e.ExceptionText));
            json.Append("}}");
            return json.ToString();
        }

        private static string Quote(string s)
        {
            if (s == null)
                return "null";

            var quoted = new StringBuilder("\"");
            foreach (var c in s)
            {
                if (c == '"' || c == '\\')
                    quoted.Append('\\').Append(c);
                else if (c < ' ')
                    quoted.AppendFormat("\\u{0:x4}", (int)c);
                else
                    quoted.Append(c);
            }
            return quoted.Append('"').ToString();
        }

        private void Send(string url, string body)
        {
            try
            {
                var uri = new Uri(url);
                using (var client = new WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    client.Headers[HttpRequestHeader.ContentType] = "application/json";
                    if (!string.IsNullOrEmpty(uri.UserInfo))
                    {
                        var keys = uri.UserInfo.Split(':');
                        client.Headers["X-Sentry-Auth"] = "Sentry sentry_version=7, sentry_client=" + component + "/1.0, sentry_key=" + keys[0] +
                                                          (keys.Length > 1 ? ", sentry_secret=" + keys[1] : "");
                        var path = uri.AbsolutePath.TrimEnd('/');
                        var project = path.LastIndexOf('/');
                        uri = new UriBuilder(uri) { UserName = "", Password = "", Path = path.Substring(0, project) + "/api" + path.Substring(project) + "/store/" }.Uri;
                    }
                    client.UploadString(uri, body);
                }
            }
            catch
            {
            }
        }
    }
}
