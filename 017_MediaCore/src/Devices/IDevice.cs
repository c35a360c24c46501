/*
 * Minimal device contract: a name, an id, and adding or removing its filter in a graph.
 */
using DirectShowLib;
using MediaCore.Graphs;

namespace MediaCore.Devices
{
    public interface IDevice
    {
        string Name { get; }
        string Id { get; }
        IBaseFilter AddToGraph(GraphBase graph);
        void RemoveFromGraph(GraphBase graph);
    }
}
