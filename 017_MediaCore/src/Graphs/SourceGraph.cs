/*
 * Builds the capture side of a bridged pipeline: a source filter, optional intermediate filters,
 * the inherited sample grabber and the bridge sink obtained from the BridgeGraph. The constructor
 * only adds filters. Start wires them in that order, runs this graph, then has the bridge graph
 * build its internal filters and run.
 */
using DirectShowLib;

namespace MediaCore.Graphs
{
    public class SourceGraph<TInputFormat> : SampleDispatchingGraph<TInputFormat>
    {
        private readonly BridgeGraph bridgeGraph;
        private readonly IBaseFilter sourceFilter;
        private readonly IBaseFilter[] intermediateFilters;
        private IBaseFilter sinkFilter;

        public SourceGraph(IBaseFilter sourceFilter, BridgeGraph bridgeGraph, AMMediaType mediaType,
                           params IBaseFilter[] intermediateFilters)
            : base(mediaType)
        {
            this.sourceFilter = sourceFilter;
            this.intermediateFilters = intermediateFilters;
            this.bridgeGraph = bridgeGraph;

            // The base constructor has added the sample grabber by now, so all filters share one
            // graph before any connection is made.
            AddFilters();
        }

        public override void Start()
        {
            // Wiring must come before base.Start, which reads the grabber's connected media type.
            BuildGraph();

            base.Start();

            bridgeGraph.BuildGraph();
            bridgeGraph.Start();
        }

        #region Helpers

        private void AddFilters()
        {
            DsError.ThrowExceptionForHR(graphBuilder.AddFilter(sourceFilter, "Capture Device"));

            foreach (var intermediateFilter in intermediateFilters)
            {
                DsError.ThrowExceptionForHR(graphBuilder.AddFilter(intermediateFilter, "Intermediate Filter"));
            }
        }

        private void BuildGraph()
        {
            //set the  source graph to the bridge           
            sinkFilter = bridgeGraph.SetSourceGraph(this);

            // With no intermediate filters the loop is skipped and the source connects straight to
            // the grabber; with filters A and B the chain is source, A, B, grabber.
            IBaseFilter currentFilter = sourceFilter;

            //render the source filter
            foreach (var intermediateFilter in intermediateFilters)
            {
                DsError.ThrowExceptionForHR(
                    captureGraphBuilder.RenderStream(null, mediaType.majorType, currentFilter, null,
                                                     intermediateFilter));
                currentFilter = intermediateFilter;
            }

            //connect my source filters to the sample grabber
            DsError.ThrowExceptionForHR(captureGraphBuilder.RenderStream(null, mediaType.majorType, currentFilter, null,
                                                                         sampleGrabber));

            //connect the sample grabber to the sink filter            
            DsError.ThrowExceptionForHR(captureGraphBuilder.RenderStream(null, mediaType.majorType, sampleGrabber, null,
                                                                         sinkFilter));
        }

        #endregion
    }
}
