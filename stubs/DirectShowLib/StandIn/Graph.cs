// Part of the DirectShow stand-in: DirectShowLib's coclasses FilterGraph, CaptureGraphBuilder2
// and InfTee (the Filter Graph Manager, the Capture Graph Builder and the Infinite Pin Tee of
// Windows) as managed classes over the stand-in's filters and pins.
using System;
using System.Collections.Generic;
using System.Linq;
using DirectShowLib.StandIn;

namespace DirectShowLib
{
    /// <summary>
    /// Holds filters, connects their pins and runs or stops them together. A filter added here
    /// leaves the graph it was in (the stand-in has no COM release, so this is where a filter of
    /// a torn-down graph is let go), and its connections go with it.
    /// </summary>
    public class FilterGraph : IGraphBuilder, IMediaControl, IMediaEventEx
    {
        private readonly List<Filter> filters = new List<Filter>();

        public int AddFilter(IBaseFilter pFilter, string pName)
        {
            var filter = pFilter as Filter;
            if (filter == null)
            {
                return HResults.E_INVALIDARG;
            }

            var previous = filter.Graph;
            if (previous == this)
            {
                return HResults.S_OK;
            }

            if (previous != null)
            {
                previous.RemoveFilter(filter);
            }

            lock (filters)
            {
                filters.Add(filter);
            }

            filter.Graph = this;
            if (pName != null)
            {
                filter.Name = pName;
            }

            return HResults.S_OK;
        }

        public int Connect(IPin ppinOut, IPin ppinIn)
        {
            var output = ppinOut as Pin;
            var input = ppinIn as Pin;
            if (output == null || input == null)
            {
                return HResults.E_INVALIDARG;
            }

            return output.Connect(input);
        }

        /// <summary>
        /// Pauses every filter, so that all take samples, then runs them; sources last, so what
        /// they push finds its way open.
        /// </summary>
        public int Run()
        {
            var all = Snapshot();
            foreach (var filter in all)
            {
                filter.Pause();
            }

            foreach (var filter in all.OrderBy(f => f is SourceFilter))
            {
                filter.Run();
            }

            return HResults.S_OK;
        }

        /// <summary>Stops every filter; sources first.</summary>
        public int Stop()
        {
            foreach (var filter in Snapshot().OrderBy(f => !(f is SourceFilter)))
            {
                filter.Stop();
            }

            return HResults.S_OK;
        }

        /// <summary>
        /// Live capture never completes, so there is no graph event to report; a notify window is
        /// accepted and never posted to.
        /// </summary>
        public int GetEvent(out EventCode lEventCode, out IntPtr lParam1, out IntPtr lParam2, int msTimeout)
        {
            lEventCode = 0;
            lParam1 = IntPtr.Zero;
            lParam2 = IntPtr.Zero;
            return HResults.E_ABORT;
        }

        public int FreeEventParams(EventCode lEvCode, IntPtr lParam1, IntPtr lParam2)
        {
            return HResults.S_OK;
        }

        public int SetNotifyWindow(IntPtr hwnd, int lMsg, IntPtr lInstanceData)
        {
            return HResults.S_OK;
        }

        private void RemoveFilter(Filter filter)
        {
            lock (filters)
            {
                filters.Remove(filter);
            }

            filter.Stop();
            filter.DisconnectAll();
            filter.Graph = null;
        }

        private Filter[] Snapshot()
        {
            lock (filters)
            {
                return filters.ToArray();
            }
        }
    }

    /// <summary>Connects the first free output pin of a source to the first free input of a sink.</summary>
    public class CaptureGraphBuilder2 : ICaptureGraphBuilder2
    {
        private IGraphBuilder graph;

        public int SetFiltergraph(IGraphBuilder pfg)
        {
            graph = pfg;
            return HResults.S_OK;
        }

        public int RenderStream(DsGuid PinCategory, DsGuid MediaType, object pSource, IBaseFilter pfCompressor, IBaseFilter pfRenderer)
        {
            var source = pSource as Filter;
            var renderer = pfRenderer as Filter;
            if (graph == null || source == null || renderer == null || pfCompressor != null)
            {
                return HResults.E_INVALIDARG;
            }

            if (source.Graph != graph || renderer.Graph != graph)
            {
                return HResults.VFW_E_NOT_IN_GRAPH;
            }

            foreach (var output in source.Pins.Where(p => p.Direction == PinDirection.Output && p.Peer == null))
            {
                if (MediaType != null)
                {
                    IEnumMediaTypes offered;
                    output.EnumMediaTypes(out offered);
                    var mediaTypes = new AMMediaType[1];
                    var matches = offered.Next(1, mediaTypes, IntPtr.Zero) == HResults.S_OK && mediaTypes[0].majorType == MediaType;
                    DsUtils.FreeAMMediaType(mediaTypes[0]);
                    if (!matches)
                    {
                        continue;
                    }
                }

                foreach (var input in renderer.Pins.Where(p => p.Direction == PinDirection.Input && p.Peer == null))
                {
                    if (output.Connect(input) == HResults.S_OK)
                    {
                        return HResults.S_OK;
                    }
                }
            }

            return HResults.VFW_E_CANNOT_CONNECT;
        }
    }

    /// <summary>Delivers each sample to every connected output; a new output appears once all are used.</summary>
    public class InfTee : Filter
    {
        private readonly Pin input;
        private int outputs;

        public InfTee()
            : base("Infinite Pin Tee")
        {
            input = AddPin(PinDirection.Input, "Input");
            AddOutput();
        }

        protected internal override AMMediaType GetMediaType(Pin output)
        {
            return input.MediaType == null ? null : MediaTypeBuilder.Copy(input.MediaType);
        }

        protected internal override void OnConnected(Pin pin)
        {
            if (pin != input)
            {
                AddOutput();
            }
        }

        protected internal override void Receive(Pin pin, MediaSample sample)
        {
            foreach (var output in Pins.Where(p => p.Direction == PinDirection.Output))
            {
                output.Deliver(sample);
            }
        }

        private void AddOutput()
        {
            AddPin(PinDirection.Output, "Output" + ++outputs);
        }
    }
}
