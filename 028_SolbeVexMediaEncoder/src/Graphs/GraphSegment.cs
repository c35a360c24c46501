namespace SolbeVex.MediaEncoder.Graphs
{
    using System;
    using DirectShowLib;
    using global::MediaCore;

    /// <summary>
    /// A segment within the direct show graph. 
    /// </summary>
    public abstract class GraphSegment : IGraphSegment
    {
        /// <summary>
        /// Gets or sets the graph builder.
        /// </summary>
        /// <value>The graph builder.</value>
        public IGraphBuilder GraphBuilder { get; set; }

        /// <summary>
        /// Gets or sets the capture graph builder.
        /// </summary>
        /// <value>The capture graph builder.</value>
        public ICaptureGraphBuilder2 CaptureGraphBuilder { get; set; }

        /// <summary>
        /// Initializes this instance.
        /// </summary>
        public abstract void Initialize();

        /// <summary>
        /// Adds the filter.
        /// </summary>
        /// <param name="filter">The filter.</param>
        /// <param name="name">The name.</param>
        protected void AddFilter(IBaseFilter filter, string name)
        {
            // Add the filter
            var hr = GraphBuilder.AddFilter(filter, name);
            // GraphBuilder must be set before any segment adds filters. A failing HRESULT throws
            // DirectShowException naming the filter.
            DirectShowException.ThrowExceptionForHR(String.Format("Failed adding {0} filter", name), hr);
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        /// <filterpriority>2</filterpriority>
        public void Dispose()
        {
            // Derived segments release their parts by overriding Dispose(bool). This base version
            // frees nothing.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources
        /// </summary>
        /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
        protected virtual void Dispose(bool disposing)
        {
        }
    }
}
