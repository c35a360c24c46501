using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;

namespace SolbeVex.Common.TraceRoute
{
    public enum TracertNodeStatus
    {
        Reply,
        TimedOut
    }

    /// <summary>
    /// One hop of a route; a hop that did not answer has the address IPAddress.Any.
    /// </summary>
    public class TracertNode
    {
        public TracertNode(IPAddress address, long roundTripTime, TracertNodeStatus status)
        {
            Address = address;
            RoundTripTime = roundTripTime;
            Status = status;
        }

        public IPAddress Address { get; private set; }

        /// <summary>
        /// Milliseconds.
        /// </summary>
        public long RoundTripTime { get; private set; }

        public TracertNodeStatus Status { get; private set; }
    }

    /// <summary>
    /// Traces the route to a host with ICMP echoes of growing TTL, one hop at a time, until the
    /// host answers or MaxHops is reached; Trace blocks and raises Done at the end.
    /// </summary>
    public class Tracert
    {
        public Tracert()
        {
            MaxHops = 30;
            Timeout = 3000;
            Nodes = new List<TracertNode>();
        }

        public event EventHandler Done;

        public string HostNameOrAddress { get; set; }

        public int MaxHops { get; set; }

        /// <summary>
        /// Milliseconds to wait for each hop.
        /// </summary>
        public int Timeout { get; set; }

        public List<TracertNode> Nodes { get; private set; }

        public void Trace()
        {
            Nodes = new List<TracertNode>();
            using (var ping = new Ping())
            {
                var buffer = new byte[32];
                for (int ttl = 1; ttl <= MaxHops; ttl++)
                {
                    var watch = Stopwatch.StartNew();
                    PingReply reply = ping.Send(HostNameOrAddress, Timeout, buffer, new PingOptions(ttl, true));
                    bool answered = reply.Status == IPStatus.Success || reply.Status == IPStatus.TtlExpired;
                    Nodes.Add(answered
                        ? new TracertNode(reply.Address, watch.ElapsedMilliseconds, TracertNodeStatus.Reply)
                        : new TracertNode(IPAddress.Any, 0, TracertNodeStatus.TimedOut));
                    if (reply.Status == IPStatus.Success)
                        break;
                }
            }

            var done = Done;
            if (done != null)
                done(this, EventArgs.Empty);
        }
    }
}
