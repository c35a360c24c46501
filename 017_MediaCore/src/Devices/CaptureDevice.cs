using System;
using System.Collections.Generic;
using System.Runtime.InteropServices.ComTypes;
using DirectShowLib;
using MediaCommon.Events;
using MediaCore.Graphs;
using Logger = SolbeVex.Common.Logging.Logger;

namespace MediaCore.Devices
{
    /// <summary>
    /// A capture device runs its own source graph (device filter, processing filters, sample
    /// grabber) from the first time it is needed: when something listens to SampleReceived or an
    /// encoder graph takes it through AddToGraph. The grabber's samples are raised as
    /// SampleReceived, and the source graph feeds a bridge graph from which every encoder graph
    /// gets its own copy. Changing the input format restarts the source graph.
    /// </summary>
    public abstract class CaptureDevice<TCaptureSettings, TInputFormat> : Device, ICaptureDevice<TCaptureSettings, TInputFormat>
    {
        protected readonly List<IBaseFilter> processingFilters = new List<IBaseFilter>();
        protected IDeviceConfigProvider<TInputFormat> config;
        protected TCaptureSettings captureSettings;
        protected List<TInputFormat> inputFormats;
        protected TInputFormat selectedInputFormat;

        private readonly AMMediaType mediaType;
        private readonly object graphLock = new object();
        private BridgeGraph bridgeGraph;
        private SourceGraph<TInputFormat> sourceGraph;
        private EventHandler<SampleEventArgs<TInputFormat>> sampleReceived;

        protected CaptureDevice(Logger.ILogger logger, IMoniker deviceMon, string name, string id, AMMediaType mediaType)
            : base(logger, deviceMon, name, id)
        {
            this.mediaType = mediaType;
            Filter = CreateNewFilter();
        }

        public IBaseFilter Filter { get; private set; }

        /// <summary>Subscribing starts the capture if it does not run yet.</summary>
        public event EventHandler<SampleEventArgs<TInputFormat>> SampleReceived
        {
            add
            {
                lock (graphLock)
                {
                    sampleReceived += value;
                    StartDevice();
                }
            }
            remove
            {
                lock (graphLock)
                {
                    sampleReceived -= value;
                }
            }
        }

        public TInputFormat SelectedInputFormat
        {
            get { return selectedInputFormat; }
            set
            {
                selectedInputFormat = value;
                if (config != null)
                {
                    config.SaveDeviceConfig(Id, value);
                }

                RestartDevice();
            }
        }

        public List<TInputFormat> InputFormats
        {
            get
            {
                RefreshInputFormats();
                return inputFormats;
            }
        }

        public abstract TCaptureSettings CaptureSettings { get; set; }

        public abstract void Initialize();

        public abstract void SetDefaultCaptureSettings();

        /// <summary>Runs once the filters are in the source graph, before it connects them.</summary>
        protected abstract void InitializeUnconnectedFilters();

        /// <summary>Runs once the source graph is connected and running.</summary>
        protected virtual void InitializeConnectedFilters()
        {
        }

        protected abstract void RefreshInputFormats();

        public override IBaseFilter AddToGraph(GraphBase graph)
        {
            lock (graphLock)
            {
                StartDevice();
                return bridgeGraph.AddRenderGraph(graph);
            }
        }

        public override void RemoveFromGraph(GraphBase graph)
        {
            lock (graphLock)
            {
                if (bridgeGraph != null)
                {
                    bridgeGraph.RemoveRenderGraph(graph);
                }
            }
        }

        public void ConnectGraph(GraphBase graph)
        {
            lock (graphLock)
            {
                bridgeGraph.ConnectRenderGraph(graph);
            }
        }

        public void DisconnectGraph(GraphBase graph)
        {
            lock (graphLock)
            {
                bridgeGraph.DisconnectRenderGraph(graph);
            }
        }

        /// <summary>Runs the bridge graph again after a render graph was added to it.</summary>
        public void StartBridge()
        {
            lock (graphLock)
            {
                // An encoder graph starts the bridges of its mount's devices, also of a device
                // that none of its tracks added (no bridge yet).
                if (bridgeGraph != null)
                {
                    bridgeGraph.Start();
                }
            }
        }

        /// <summary>Rebuilds a running source graph, so a new input format takes effect.</summary>
        public void RestartDevice()
        {
            lock (graphLock)
            {
                if (sourceGraph == null)
                {
                    return;
                }

                StopDevice();
                StartDevice();
            }
        }

        public void Dispose()
        {
            lock (graphLock)
            {
                StopDevice();
                if (bridgeGraph != null)
                {
                    bridgeGraph.Dispose();
                    bridgeGraph = null;
                }
            }
        }

        private void StartDevice()
        {
            if (sourceGraph != null)
            {
                return;
            }

            if (bridgeGraph == null)
            {
                bridgeGraph = new BridgeGraph(mediaType) { Name = Name + " Bridge", Logger = logger };
            }

            logger.LogMessage("Starting capture of " + Name);
            var graph = new SourceGraph<TInputFormat>(Filter, bridgeGraph, mediaType, processingFilters.ToArray()) { Name = Name };
            try
            {
                InitializeUnconnectedFilters();
                graph.SampleReceived += OnSampleReceived;
                graph.Start();
            }
            catch
            {
                graph.Dispose();
                throw;
            }

            sourceGraph = graph;
            InitializeConnectedFilters();
        }

        private void StopDevice()
        {
            if (sourceGraph == null)
            {
                return;
            }

            logger.LogMessage("Stopping capture of " + Name);
            sourceGraph.SampleReceived -= OnSampleReceived;
            sourceGraph.Dispose();
            sourceGraph = null;
        }

        private void OnSampleReceived(object sender, SampleEventArgs<TInputFormat> e)
        {
            var handler = sampleReceived;
            if (handler != null)
            {
                handler(this, e);
            }
        }
    }
}
