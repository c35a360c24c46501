using DirectShowLib;

namespace SolbeVex.MediaEncoder.Graphs
{
    /// <summary>
    /// Container class for DirectShow filters
    /// </summary>
    public class FilterDescr
    {
        /// <summary>
        /// Filter instance
        /// </summary>
        public IBaseFilter Filter { get; set; }

        /// <summary>
        /// Catch-All property for any (Device)Name we are given
        /// </summary>
        public string Name { get; set; }
    }
}
