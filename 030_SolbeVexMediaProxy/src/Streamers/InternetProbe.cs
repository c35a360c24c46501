/*
 * Diagnoses connectivity after relay connection failures by sending HTTP GET requests to
 * configured public servers and tracing the route to each relay host, then logging the results.
 * CheckInternetConnection starts a check at most once per QueryTimeout and hands the work to
 * AsyncInvoke. A Monitor.TryEnter guard drops a check if another one is still in progress.
 * Traceroute output is formatted and logged from each tracer's Done event rather than by the loop
 * that starts the traces.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using SolbeVex.Common.Logging;
using SolbeVex.Common.Threading;
using SolbeVex.Common.TraceRoute;
using Logger = SolbeVex.Common.Logging.Logger;

namespace SolbeVex.MediaProxy.Streamers
{
    public class InternetProbe
    {
        private readonly object lastQuerySyncRoot = new object();
        private readonly object signleEntrySyncRoot = new object();
        /// <summary>
        /// Starts at DateTime.MinValue, so the first call always runs a check.
        /// </summary>
        private DateTime lastQueryTime = DateTime.MinValue;

        public Logger.ILogger Logger { get; set; }
        public List<string> PublicServers { get; set; }
        public TimeSpan WebRequestTimeout { get; set; }
        public TimeSpan QueryTimeout { get; set; }

        public InternetProbe()
        {
            WebRequestTimeout = TimeSpan.FromSeconds(15);
            QueryTimeout = TimeSpan.FromMinutes(15);
        }

        public void CheckInternetConnection(List<string> mrs)
        {
            lock (lastQuerySyncRoot)
            {
                // With the default 15-minute QueryTimeout, a call 12 minutes after the last
                // started check returns without doing anything. The time is recorded when a check
                // is started, not when it finishes.
                if (DateTime.Now < lastQueryTime + QueryTimeout)
                    return;

                new Action<List<string>>(CheckInternetConnectionStatus).AsyncInvoke(mrs);
                lastQueryTime = DateTime.Now;
            }
        }

        private void CheckInternetConnectionStatus(List<string> mrs)
        {
            // Non-blocking entry, so an overlapping run logs a warning and returns instead of
            // queuing behind the current one.
            if (!Monitor.TryEnter(signleEntrySyncRoot))
            {
                Logger.LogMessage("Already checking Internet status", LogMessageType.Warning);
                return;
            }

            try
            {
                // PublicServers is copied so the loop is unaffected if the list changes mid-check.
                TryPublicServers(new List<string>(PublicServers));
                TracertMediaRelays(mrs);
            }
            finally
            {
                Monitor.Exit(signleEntrySyncRoot);
            }
        }

        private void TracertMediaRelays(List<string> mrs)
        {
            // A single try wraps the whole loop, so an exception from one trace skips the
            // remaining relays.
            try
            {
                foreach (var mr in mrs)
                {
                    var t = new Tracert();
                    t.Done += TracertDone;
                    t.HostNameOrAddress = mr;
                    t.Trace();
                }
            }
            catch (Exception ex)
            {
                Logger.LogMessage("Exception while tracing MRs", LogMessageType.Error, ex);
            }
        }

        private void TracertDone(object sender, EventArgs e)
        {
            try
            {
                var t = (Tracert)sender;
                // The handler is detached so the finished tracer keeps no reference to this probe.
                t.Done -= TracertDone;

                var sb = new StringBuilder();
                int hop = 1;
                foreach (var n in t.Nodes)
                {
                    // Nodes whose address is IPAddress.Any are skipped and do not consume a hop
                    // number. Each remaining line reads "hop: name [address] time", with "*" for
                    // nodes that did not reply.
                    if (n.Address.Equals(IPAddress.Any))
                        continue;

                    var ms = n.Status == TracertNodeStatus.Reply ? string.Format("{0}ms", n.RoundTripTime.ToString(CultureInfo.InvariantCulture)) : "*";
                    sb.AppendFormat("{0}: {1} [{2}] {3}{4}", hop++, ResolveDns(n.Address), n.Address, ms, Environment.NewLine);
                }

                Logger.LogMessage("Tracert MR {0}:{1}{2}", t.HostNameOrAddress, Environment.NewLine, sb.ToString());
            }
            catch (Exception ex)
            {
                Logger.LogMessage("Exception while processing tracing result", LogMessageType.Error, ex);
            }
        }

        private string ResolveDns(IPAddress address)
        {
            try
            {
                // Any lookup failure yields "?" so that one unresolvable hop does not abort the
                // report.
                return Dns.GetHostEntry(address).HostName;
            }
            catch
            {
                return "?";
            }
        }

        private void TryPublicServers(List<string> serverUris)
        {
            // With no public servers configured, only a notice is logged and no requests are made.
            if (serverUris.Count == 0)
            {
                Logger.LogMessage("MediaProxy is experiencing problems connecting to MediaRelay. Cannot verify access - no public servers configured.");
                return;
            }

            var sb = new StringBuilder();
            sb.AppendLine("MediaProxy is experiencing problems connecting to MediaRelay. Verifying MediaProxy has access to a valid Internet connection:");
            foreach (var serverUri in serverUris)
                sb.AppendLine(TryPublicServer(serverUri));

            Logger.LogMessage(sb.ToString());
        }

        private string TryPublicServer(string serverUri)
        {
            var fullUrl = String.Format("http://{0}/", serverUri);
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(fullUrl);
                // Only whether a response arrives matters. The response is disposed unread and the
                // connection is not kept alive.
                request.KeepAlive = false;
                request.Timeout = (int)WebRequestTimeout.TotalMilliseconds;
                using (var response = request.GetResponse())
                {
                }

                return string.Format("HTTP GET Query result for {0} : Host replied successfully.", fullUrl);
            }
            catch (WebException ex)
            {
                // A ProtocolError means the server answered with an HTTP error, so its status code
                // is reported. Other failures report the exception message.
                if (ex.Status == WebExceptionStatus.ProtocolError)
                {
                    var status = ((HttpWebResponse)ex.Response).StatusCode;
                    return string.Format("HTTP GET Query result for {0} : {1}", fullUrl, status);
                }
                return string.Format("HTTP GET Query result for {0} : {1}", fullUrl, ex.Message);
            }
            catch (Exception ex)
            {
                return String.Format("Unexpected error on HTTP GET to {0}: {1}", fullUrl, ex.Message);
            }
        }
    }
}
