using System;
using System.Runtime.InteropServices.ComTypes;
using DirectShowLib;
using MediaCore.Graphs;
using Logger = SolbeVex.Common.Logging.Logger;

namespace MediaCore.Devices
{
    /// <summary>
    /// A DirectShow device, known by the moniker the device enumerator gave for it; each call of
    /// CreateNewFilter binds the moniker to a new filter instance.
    /// </summary>
    public abstract class Device : IDevice
    {
        protected readonly Logger.ILogger logger;
        private readonly IMoniker deviceMon;

        protected Device(Logger.ILogger logger, IMoniker deviceMon, string name, string id)
        {
            this.logger = logger;
            this.deviceMon = deviceMon;
            Name = name;
            Id = id;
        }

        public string Name { get; private set; }

        public string Id { get; private set; }

        public abstract IBaseFilter AddToGraph(GraphBase graph);

        public abstract void RemoveFromGraph(GraphBase graph);

        protected IBaseFilter CreateNewFilter()
        {
            var filterId = typeof(IBaseFilter).GUID;
            object filter;
            deviceMon.BindToObject(null, null, ref filterId, out filter);
            return (IBaseFilter)filter;
        }
    }
}
