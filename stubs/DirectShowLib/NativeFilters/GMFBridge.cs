// Stand-in for GMFBridge.dll's GMFBridgeController (not available here): it inserts a sink filter
// into one graph and source filters into others, and while a sink is bridged to a source, what
// reaches the sink leaves the source, on the sending graph's thread. MediaCore.csproj compiles
// this file into MediaCore.dll, since the controller implements MediaCore's IGMFBridgeController2.
using System;
using DirectShowLib;
using DirectShowLib.StandIn;

namespace MediaCore.Filters.GMFBridge
{
    public class GMFBridgeController : IGMFBridgeController2
    {
        private readonly object bridgeLock = new object();
        private BridgeSink bridgedSink;
        private BridgeSource bridgedSource;

        /// <summary>
        /// Ignores its arguments and adds no stream, since each sink and source here has a single
        /// pin; GMFBridge's AddStream declares the streams that the filters it inserts later get a
        /// pin for.
        /// </summary>
        public int AddStream(bool bVideo, eFormatType AllowedTypes, bool bDiscardUnconnected)
        {
            return HResults.S_OK;
        }

        public int InsertSinkFilter(IFilterGraph pGraph, out IBaseFilter ppFilter)
        {
            var sink = new BridgeSink(this);
            ppFilter = sink;
            return pGraph.AddFilter(sink, "Bridge Sink");
        }

        public int InsertSourceFilter(IBaseFilter pUnkSourceGraphSinkFilter, IGraphBuilder pRenderGraph, out IBaseFilter ppFilter)
        {
            var sink = pUnkSourceGraphSinkFilter as BridgeSink;
            ppFilter = null;
            if (sink == null)
            {
                return HResults.E_INVALIDARG;
            }

            var source = new BridgeSource(sink);
            ppFilter = source;
            return pRenderGraph.AddFilter(source, "Bridge Source");
        }

        /// <summary>
        /// Returns E_NOTIMPL here; GMFBridge's CreateSourceGraph adds a source for the file to the
        /// graph together with a sink filter.
        /// </summary>
        public int CreateSourceGraph(string strFile, IFilterGraph pGraph, out IBaseFilter pSinkFilter)
        {
            pSinkFilter = null;
            return HResults.E_NOTIMPL;
        }

        public int CreateRenderGraph(IBaseFilter pSourceGraphSinkFilter, IGraphBuilder pRenderGraph, out IBaseFilter pRenderGraphSourceFilter)
        {
            return InsertSourceFilter(pSourceGraphSinkFilter, pRenderGraph, out pRenderGraphSourceFilter);
        }

        public int BridgeGraphs(IBaseFilter pSourceGraphSinkFilter, IBaseFilter pRenderGraphSourceFilter)
        {
            return BridgeAtDiscont(pSourceGraphSinkFilter, pRenderGraphSourceFilter, false);
        }

        /// <summary>
        /// The window and message are ignored here; GMFBridge posts that message to the window when
        /// a segment ends.
        /// </summary>
        public int SetNotify(IntPtr hwnd, int msg)
        {
            return HResults.S_OK;
        }

        public int SetBufferMinimum(int nMillisecs)
        {
            return HResults.S_OK;
        }

        public int GetSegmentTime(out double pdSeconds)
        {
            pdSeconds = 0;
            return HResults.S_OK;
        }

        public int NoMoreSegments()
        {
            return HResults.S_OK;
        }

        public int GetSegmentOffset(out double pdOffset)
        {
            pdOffset = 0;
            return HResults.S_OK;
        }

        /// <summary>Bridges the pair, or nothing when both are null.</summary>
        public int BridgeAtDiscont(IBaseFilter pSourceGraphSinkFilter, IBaseFilter pRenderGraphSourceFilter, bool bIsDiscontinuity)
        {
            var sink = pSourceGraphSinkFilter as BridgeSink;
            var source = pRenderGraphSourceFilter as BridgeSource;
            if ((sink == null) != (source == null) || (sink != null && sink.Controller != this))
            {
                return HResults.E_INVALIDARG;
            }

            lock (bridgeLock)
            {
                bridgedSink = sink;
                bridgedSource = source;
            }

            return HResults.S_OK;
        }

        private void Forward(BridgeSink sink, MediaSample sample)
        {
            BridgeSource source;
            lock (bridgeLock)
            {
                source = bridgedSink == sink ? bridgedSource : null;
            }

            if (source != null && source.IsRunning)
            {
                source.Output.Deliver(sample);
            }
        }

        private class BridgeSink : Filter
        {
            public BridgeSink(GMFBridgeController controller)
                : base("Bridge Sink")
            {
                Controller = controller;
                Input = AddPin(PinDirection.Input, "Input");
            }

            public GMFBridgeController Controller { get; private set; }

            public Pin Input { get; private set; }

            protected override void Receive(Pin input, MediaSample sample)
            {
                Controller.Forward(this, sample);
            }
        }

        /// <summary>Offers the type its sink was connected with.</summary>
        private class BridgeSource : Filter
        {
            private readonly BridgeSink sink;

            public BridgeSource(BridgeSink sink)
                : base("Bridge Source")
            {
                this.sink = sink;
                Output = AddPin(PinDirection.Output, "Output");
            }

            public Pin Output { get; private set; }

            protected override AMMediaType GetMediaType(Pin pin)
            {
                var mediaType = sink.Input.MediaType;
                return mediaType == null ? null : MediaTypeBuilder.Copy(mediaType);
            }
        }
    }
}
