/*
 * Joins one source graph to any number of render graphs through a filter graph of its own, using
 * GMF bridge controllers. The source graph ends in a bridge sink whose matching bridge source sits
 * in this graph and feeds an Infinite Tee. Each tee output passes through a copy filter into a
 * further bridge sink, whose source filter lives in a render graph. Adding the source or a render
 * graph rebuilds this graph from scratch. Start runs it and then bridges the source and every
 * render graph marked connected.
 */
using System.Collections.Generic;
using DirectShowLib;
using MediaCore.Filters.Custom;
using MediaCore.Filters.GMFBridge;
using SolbeVex.Common.Logging;
using Logger = SolbeVex.Common.Logging.Logger;

namespace MediaCore.Graphs
{
    public class BridgeGraph : GraphBase
    {
        #region Members

        private bool disposed;

        /// <summary>
        /// Fixes the major type used for every RenderStream call and for the stream each bridge
        /// controller carries; it is set once, in the constructor.
        /// </summary>
        private readonly AMMediaType mediaType;
        /// <summary>
        /// Links the source graph's sink filter to sourceFilter, the bridge source inside this
        /// graph.
        /// </summary>
        private IGMFBridgeController2 sourceBridgeController;
        private IBaseFilter sourceFilter;
        private IBaseFilter sinkFilter;
        private IBaseFilter infTee;

        /// <summary>
        /// One entry per added render graph, in the order added; BuildGraph gives each its own tee
        /// branch.
        /// </summary>
        private readonly List<RenderGraphData> renderGraphs = new List<RenderGraphData>();

        #endregion

        #region Constructor

        public BridgeGraph(AMMediaType mediaType)
        {
            // Runs after the base constructor has built an empty filter graph and before
            // BuildBridgeController creates its first GMFBridgeController.
            GMFBridgeLib.Initialize();

            this.mediaType = mediaType;
            sourceBridgeController = BuildBridgeController();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
            DisconnectGraphs();

            foreach (var renderGraph in renderGraphs)
            {
                //for some reason we need this call in order for total disposal of the objects used by the render graph
                renderGraph.BridgeController.NoMoreSegments();
            }

            base.Dispose(disposing);
        }

        #endregion

        #region Source

        public SolbeVex.Common.Logging.Logger.ILogger Logger { get; set; }

        /// <summary>
        /// Rebuilds this graph empty, then has the source controller put its bridge sink into the
        /// source graph; the caller must route its stream into the returned filter. The matching
        /// bridge source on this side is added only by a later BuildGraph.
        /// </summary>
        public IBaseFilter SetSourceGraph(GraphBase sourceGraph)
        {
            ReInitializeGraph();

            DsError.ThrowExceptionForHR(
                sourceBridgeController.InsertSinkFilter(sourceGraph.GraphBuilder,
                                                        out sinkFilter));

            return sinkFilter;
        }

        public void RemoveSourceGraph()
        {
            // A null sink and source break the link between the source graph and this graph.
            DsError.ThrowExceptionForHR(sourceBridgeController.BridgeAtDiscont(null, null, true));
        }

        #endregion

        #region Render

        /// <summary>
        /// Counts added render graphs whether or not they are currently connected.
        /// </summary>
        public bool HasRenderers
        {
            get { return renderGraphs.Count != 0; }
        }

        /// <summary>
        /// Expects SetSourceGraph to have set sinkFilter, because the rebuild inserts the source
        /// bridge from it. After the rebuild creates this entry's bridge sink, its own controller
        /// puts the matching source filter into the render graph, and the caller connects renderers
        /// to that filter.
        /// </summary>
        public IBaseFilter AddRenderGraph(GraphBase renderGraph)
        {
            // Breaks every existing bridge and discards this graph's filters; IsConnected flags
            // survive, so those render graphs are bridged again only by the next Start.
            ReInitializeGraph();

            RenderGraphData renderGraphData = new RenderGraphData
                                                  {
                                                      Graph = renderGraph,
                                                      BridgeController = BuildBridgeController()
                                                  };
            renderGraphs.Add(renderGraphData);
            // Rebuilds the tee branch of every render graph, old or new, so each entry gets a
            // fresh copy filter and bridge sink.
            BuildGraph();

            IBaseFilter sourceFilter;
            DsError.ThrowExceptionForHR(
                renderGraphData.BridgeController.InsertSourceFilter(renderGraphData.SinkFilter,
                                                              renderGraph.GraphBuilder,
                                                              out sourceFilter));
            renderGraphData.SourceFilter = sourceFilter;
            return sourceFilter;
        }

        public void RemoveRenderGraph(GraphBase renderGraph)
        {
            // Matching is by reference; a graph that was never added is ignored.
            RenderGraphData renderGraphData =
                renderGraphs.Find(graph => graph.Graph == renderGraph);
            if (renderGraphData == null)
            {
                return;
            }

            renderGraphData.BridgeController.BridgeAtDiscont(null, null, true);
            renderGraphs.Remove(renderGraphData);

            Logger.LogMessage("RenderGraph removed - Name: {0}", renderGraph.Name, LogMessageType.Information);
        }

        public void ConnectRenderGraph(GraphBase renderGraph)
        {
            RenderGraphData renderGraphData =
                renderGraphs.Find(graph => graph.Graph == renderGraph);
            if (renderGraphData == null)
            {
                return;
            }
            DsError.ThrowExceptionForHR(renderGraphData.BridgeController.BridgeAtDiscont(renderGraphData.SinkFilter, renderGraphData.SourceFilter, true));

            // Recorded so that ConnectGraphs bridges this render graph again on the next Start.
            renderGraphData.IsConnected = true;
        }

        public void DisconnectRenderGraph(GraphBase renderGraph)
        {
            RenderGraphData renderGraphData =
                renderGraphs.Find(graph => graph.Graph == renderGraph);
            if (renderGraphData == null)
            {
                return;
            }

            DsError.ThrowExceptionForHR(renderGraphData.BridgeController.BridgeAtDiscont(null, null, true));
            // Cleared so that Start leaves this render graph unbridged.
            renderGraphData.IsConnected = false;
        }

        #endregion

        #region GraphBase

        public override void Start()
        {
            base.Start();

            // Bridges are joined only after this graph runs: the source link first, then each
            // render graph marked connected.
            ConnectGraphs();
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Inserts the counterpart of the source bridge into this graph and tees it. For every
        /// render graph it then adds a copy filter and that graph's bridge sink, linking each hop
        /// with RenderStream on the stored major type. It needs sinkFilter from SetSourceGraph and
        /// works on the graph left by ReInitializeGraph.
        /// </summary>
        public void BuildGraph()
        {
            int hr = sourceBridgeController.InsertSourceFilter(sinkFilter, graphBuilder, out sourceFilter);
            DirectShowException.ThrowExceptionForHR("Error inserting source filter", hr);

            //create inf tee
            infTee = new InfTee() as IBaseFilter;
            hr = graphBuilder.AddFilter(infTee, "Tee Filter");
            DirectShowException.ThrowExceptionForHR("Error inserting tee filter", hr);

            //connect source to inf tee
            hr = captureGraphBuilder.RenderStream(null, mediaType.majorType, sourceFilter, null, infTee);
            DirectShowException.ThrowExceptionForHR("Error connecting source to tee filter", hr);

            foreach (var renderGraph in renderGraphs)
            {
                string graphName = renderGraph.Graph.Name;

                //add copy filter for each output
                renderGraph.CopyFilter = new CopyFilter() as IBaseFilter;
                hr = graphBuilder.AddFilter(renderGraph.CopyFilter, "Copy Filter");
                DirectShowException.ThrowExceptionForHR("Error inserting copy filter for graph " + graphName, hr);

                //connect copy filter to infTee
                hr = captureGraphBuilder.RenderStream(null, mediaType.majorType, infTee, null, renderGraph.CopyFilter);
                DirectShowException.ThrowExceptionForHR("Error connecting inf tee to copy filter for graph " + graphName,
                                                        hr);

                //add bridge sink filter to copyfilter and the bridge controller            
                IBaseFilter bridgeSinkFilter;
                hr = renderGraph.BridgeController.InsertSinkFilter(graphBuilder, out bridgeSinkFilter);
                DirectShowException.ThrowExceptionForHR("Error inserting sink filter for graph " + graphName, hr);
                renderGraph.SinkFilter = bridgeSinkFilter;

                //connect copy filter to bridge sink filter
                hr = captureGraphBuilder.RenderStream(null, mediaType.majorType, renderGraph.CopyFilter, null,
                                                      bridgeSinkFilter);
                DirectShowException.ThrowExceptionForHR("Error connecting copy filter to sink filter for graph " + graphName, hr);
            }

        }

        /// <summary>
        /// Creates a controller for one uncompressed stream, video when the major type is video and
        /// audio otherwise; with a null media type no stream is added.
        /// </summary>
        private IGMFBridgeController2 BuildBridgeController()
        {
            IGMFBridgeController2 bridgeController = new GMFBridgeController() as IGMFBridgeController2;

            if (mediaType != null)
            {
                DsError.ThrowExceptionForHR(
                    bridgeController.AddStream(mediaType.majorType == MediaType.Video, eFormatType.Uncompressed, true));
            }

            return bridgeController;
        }

        /// <summary>
        /// Breaks all bridges before discarding the old filter graph, then creates an empty one
        /// with fresh builder and control interfaces.
        /// </summary>
        private void ReInitializeGraph()
        {
            DisconnectGraphs();
            TeardownGraph();
            SetupGraph();
        }

        private void ConnectGraphs()
        {
            int hr = sourceBridgeController.BridgeAtDiscont(sinkFilter, sourceFilter, true);
            DirectShowException.ThrowExceptionForHR("Error connecting source graph to bridge graph", hr);

            foreach (var renderGraphData in renderGraphs)
            {
                if (renderGraphData.IsConnected)
                {
                    hr = renderGraphData.BridgeController.BridgeAtDiscont(renderGraphData.SinkFilter, renderGraphData.SourceFilter, true);
                    DirectShowException.ThrowExceptionForHR("Error connecting bridge graph to render graph " + renderGraphData.Graph.Name, hr);                    
                }
            }

        }

        /// <summary>
        /// Detaches every render graph regardless of IsConnected and leaves the flags unchanged; a
        /// failure on one graph stops the loop with an exception.
        /// </summary>
        private void DisconnectGraphs()
        {
            int hr = sourceBridgeController.BridgeAtDiscont(null, null, true);
            DirectShowException.ThrowExceptionForHR("Error disconnecting source graph from bridge graph", hr);

            foreach (var renderGraphData in renderGraphs)
            {
                hr = renderGraphData.BridgeController.BridgeAtDiscont(null, null, true);
                DirectShowException.ThrowExceptionForHR("Error disconnecting bridge graph from render graph " + renderGraphData.Graph.Name, hr);
            }
        }

        #endregion
    }

    /// <summary>
    /// Per-render-graph state. SinkFilter and CopyFilter belong to the bridge graph's own filter
    /// graph and are replaced on every rebuild, while SourceFilter sits in the render graph and is
    /// set once, when the graph is added.
    /// </summary>
    class RenderGraphData
    {
        public GraphBase Graph { get; set; }
        public IGMFBridgeController2 BridgeController { get; set; }
        public IBaseFilter SinkFilter { get; set; }
        public IBaseFilter CopyFilter { get; set; }
        public IBaseFilter SourceFilter { get; set; }
        public bool IsConnected { get; set; }
    }
}
