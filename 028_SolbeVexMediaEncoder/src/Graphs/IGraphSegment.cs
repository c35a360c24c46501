/*
 * Disposable piece of a DirectShow filter graph that holds both graph builders and has an
 * Initialize step.
 */
using DirectShowLib;

namespace SolbeVex.MediaEncoder.Graphs
{
    public interface IGraphSegment : System.IDisposable
    {
        IGraphBuilder GraphBuilder { get; set; }
        ICaptureGraphBuilder2 CaptureGraphBuilder { get; set; }
        void Initialize();
    }
}
