/*
 * GraphBase owns one DirectShow filter graph with its capture builder and its control and event
 * interfaces, built empty in the constructor. Start creates an STA dispatcher thread whose window
 * receives the graph's notification message, then runs the graph. Each notification drains the
 * queued graph events, and a completion event raises Stopped on the thread pool.
 * SampleDispatchingGraph adds a sample grabber whose callback forwards every sample as
 * SampleReceived, and before running it reads the grabber's connected media type into that
 * callback's input format.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using MediaCommon.Events;
using MediaCore.Filters.Custom;
using DirectShowLib;
using SolbeVex.Common.Events;
using SolbeVex.Common.Threading;
using EventArgs = System.EventArgs;

namespace MediaCore.Graphs
{
    public class GraphBase : IDisposable
    {
        #region Constants

        /// <summary>
        /// Posted by the graph to the dispatcher's window; the value lies in the
        /// application-defined range that begins at WM_APP, 0x8000.
        /// </summary>
        private const int WM_GRAPHNOTIFY = 0x8001;

        #endregion

        #region Members

        protected IGraphBuilder graphBuilder;
        protected ICaptureGraphBuilder2 captureGraphBuilder;
        protected IMediaControl mediaControl;
        protected IMediaEventEx mediaEvent;

        private bool disposed;

        #endregion

        #region Dispatcher

        private DispatcherSynchronizer dispatcher;

        #endregion

        #region Events

        public string Name { get; set; }

        /// <summary>
        /// Starts with an empty handler, so raising it needs no null check.
        /// </summary>
        public event EventHandler Stopped = (sender, args) => { };

        #endregion

        #region Constructor

        /// <summary>
        /// Derived constructors run after this, so graphBuilder already exists when they add
        /// filters.
        /// </summary>
        protected GraphBase()
        {
            SetupGraph();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }

            disposed = true;

            if (!disposing)
            {
                return;
            }

            TeardownGraph();
        }

        ~GraphBase()
        {
            Dispose(false);
        }

        #endregion

        #region Control

        public IGraphBuilder GraphBuilder
        {
            get { return graphBuilder; }
        }

        public virtual void Start()
        {
            // A new dispatcher is made on each Start; it must exist before SetNotifyWindow because
            // its window handle is the notification target.
            dispatcher = new DispatcherSynchronizer(GetType(), ApartmentState.STA);
            dispatcher.OnMessage += new EventHandler<EventArgs<System.Windows.Forms.Message>>(OnMessage);
            dispatcher.Start();

            DsError.ThrowExceptionForHR(mediaEvent.SetNotifyWindow(dispatcher.Handle, WM_GRAPHNOTIFY, IntPtr.Zero));
            DsError.ThrowExceptionForHR(mediaControl.Run());
        }

        protected void SetupGraph()
        {
            graphBuilder = new FilterGraph() as IGraphBuilder;
            captureGraphBuilder = new CaptureGraphBuilder2() as ICaptureGraphBuilder2;
            mediaControl = graphBuilder as IMediaControl;
            mediaEvent = graphBuilder as IMediaEventEx;

            DsError.ThrowExceptionForHR(captureGraphBuilder.SetFiltergraph(graphBuilder));
        }

        protected void TeardownGraph()
        {
            // Clears the notify window before the dispatcher stops, so no notification is posted
            // to a window that is going away.
            mediaEvent.SetNotifyWindow(IntPtr.Zero, WM_GRAPHNOTIFY, IntPtr.Zero);

            if (dispatcher != null)
            {
                dispatcher.Stop();
                dispatcher = null;
            }

            mediaControl.Stop();

            // Only the runtime's wrappers of COM objects are released; the DirectShow stand-in's
            // objects are managed.
            if (Marshal.IsComObject(graphBuilder))
            {
                Marshal.ReleaseComObject(mediaEvent);
                Marshal.ReleaseComObject(mediaControl);
                Marshal.ReleaseComObject(graphBuilder);
                Marshal.ReleaseComObject(captureGraphBuilder);
            }

            mediaControl = null;
            graphBuilder = null;
            captureGraphBuilder = null;
        }

        #endregion

        #region Event Handlers

        private void OnMessage(object sender, EventArgs<System.Windows.Forms.Message> e)
        {
            if (e.EventData.Msg != WM_GRAPHNOTIFY)
            {
                return;
            }

            IntPtr par1, par2;
            EventCode evCode;
            // A timeout of 0 makes GetEvent return at once, so the loop empties the queue and ends
            // on the first non-zero result.
            while (mediaEvent.GetEvent(out evCode, out par1, out par2, 0) == 0)
            {
                DsError.ThrowExceptionForHR(mediaEvent.FreeEventParams(evCode, par1, par2));
                OnMediaEvent(evCode, par1, par2);
            }
        }

        protected virtual void OnMediaEvent(EventCode evCode, IntPtr evParam1, IntPtr evParam2)
        {
            if (evCode == EventCode.Complete)
            {
                // Raised on a pool thread so that handlers run off the dispatcher's message loop.
                ThreadPool.QueueUserWorkItem(
                    (o) => { Stopped(this, EventArgs.Empty); });
            }
        }

        #endregion
    }

    public class SampleDispatchingGraph<TInputFormat> : GraphBase
    {
        protected AMMediaType mediaType;
        protected IBaseFilter sampleGrabber;
        private SampleDispatcher<TInputFormat> sampleGrabberCallback;

        public override void Start()
        {
            // Needs the grabber already connected, so a derived class must have built its graph
            // before this runs.
            UpdateSampleGrabberMediaType();

            base.Start();
        }

        private void UpdateSampleGrabberMediaType()
        {
            ISampleGrabber grabber = (ISampleGrabber)sampleGrabber;

            AMMediaType currentMediaType = new AMMediaType();
            currentMediaType.formatSize = 9000; //we have to allocate more than would normally be needed
            currentMediaType.formatType = new Guid(0xB88B8A89, 0xB049, 0x4C80, 0xAD, 0xCF, 0x58, 0x98, 0x98, 0x5E, 0x22, 0xC1);
            // Fills currentMediaType with the type the grabber's input pin actually negotiated,
            // which can carry more detail than the partial type given to SetMediaType.
            grabber.GetConnectedMediaType(currentMediaType);

            object inputFormat;
            if (currentMediaType.majorType == MediaType.Video)
            {
                inputFormat = MediaTypeHelper.GetVideoFormat(currentMediaType, 0d, 0d);
            }
            else
            {
                inputFormat = MediaTypeHelper.GetAudioFormat(currentMediaType);
            }

            // The cast throws InvalidCastException when TInputFormat does not match the format
            // object built for the connected major type.
            sampleGrabberCallback.InputFormat = (TInputFormat)inputFormat;
        }

        #region Events
        
        public event EventHandler<SampleEventArgs<TInputFormat>> SampleReceived = (sender, e) => { };

        #endregion

        #region Constructor

        /// <summary>
        /// The base constructor has already created the filter graph, so the sample grabber can be
        /// added here.
        /// </summary>
        protected SampleDispatchingGraph(AMMediaType mediaType)
        {
            this.mediaType = mediaType;
            
            BuildGraph();
        }

        #endregion

        #region Setup Helpers

        private void BuildGraph()
        {
            sampleGrabber = ((IBaseFilter) new SampleGrabberFilter());
            DsError.ThrowExceptionForHR(graphBuilder.AddFilter(sampleGrabber, "Sample Grabber"));

            ConfigureSampleGrabber();
        }

        private void ConfigureSampleGrabber()
        {
            ISampleGrabber grabber = (ISampleGrabber) sampleGrabber;
            // The media type from the constructor restricts what the grabber's input pin accepts.
            grabber.SetMediaType(mediaType);
            // false keeps the grabber passing and reporting every sample instead of stopping after
            // the first.
            grabber.SetOneShot(false);

            sampleGrabberCallback = new SampleDispatcher<TInputFormat>();
            // Raises each sample again with this graph as the sender, so subscribers never see the
            // dispatcher object.
            sampleGrabberCallback.SampleReceived += (s, e) => SampleReceived(this, e);

            // 0 selects the SampleCB callback
            DsError.ThrowExceptionForHR(
                grabber.SetCallback(sampleGrabberCallback, 0));
        }

        #endregion
    }
}
