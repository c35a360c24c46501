/*
 * Gives a dedicated thread its own WPF Dispatcher so that work can be marshalled to it with Invoke
 * and BeginInvoke. Start launches the thread with the chosen apartment state and blocks until the
 * thread has published Dispatcher and, in STA mode, the window Handle. Stop shuts the dispatcher
 * down and joins the thread. In STA mode every window message is forwarded to OnMessage handlers.
 */
namespace SolbeVex.Common.Threading {
    using System;
    using System.Linq;
    using System.Threading;
    using System.Windows.Forms;
    using System.Windows.Interop;
    using System.Windows.Threading;
    using Common.Events;

    /// <summary>
    /// Owns one thread running a WPF Dispatcher; in STA mode it also creates a window whose
    /// messages are raised as OnMessage. Off Windows (Mono) there is no such window, and Mono's
    /// Dispatcher runs only one Dispatcher.Run per process and does not end it on InvokeShutdown:
    /// there the thread only waits for Stop, Dispatcher stays null, Handle zero and OnMessage is
    /// never raised.
    /// </summary>
    public class DispatcherSynchronizer {
        private string name;
        private Thread dispatcherThread;
        private AutoResetEvent dispatcherReady;
        private ApartmentState apartmentState;
        private AutoResetEvent stopRequested;

        public DispatcherSynchronizer(Type ownerType, ApartmentState apartment = ApartmentState.STA) {
            // The thread name comes from the owner's type. For example, an owner of type
            // Dictionary<string, List<int>> gives "Dictionary<String,List<Int32>> Dispatcher".
            Initialize(string.Format("{0} Dispatcher", GetTypeDefinition(ownerType)), apartment);
        }

        public DispatcherSynchronizer(string name, ApartmentState apartment = ApartmentState.STA) {
            Initialize(name, apartment);
        }

        public IntPtr Handle { get; private set; }
        public Dispatcher Dispatcher { get; private set; }

        public event EventHandler<EventArgs<Message>> OnMessage = delegate { };

        public void Start() {
            dispatcherThread = new Thread(DispatcherThread);
            dispatcherThread.Name = name;
            dispatcherThread.SetApartmentState(apartmentState);
            dispatcherThread.Start();
            // This blocks until the thread sets dispatcherReady, so Dispatcher and Handle are
            // already assigned when Start returns.
            dispatcherReady.WaitOne();
        }

        public void Stop() {
            if (!IsWindows) {
                if (dispatcherThread != null) {
                    stopRequested.Set();
                    dispatcherThread.Join();
                    dispatcherThread = null;
                }
                return;
            }
            if (Dispatcher == null) {
                return;
            }
            // InvokeShutdown makes Dispatcher.Run return on the dispatcher thread, which then
            // disposes its window and exits, so the Join below can complete.
            Dispatcher.InvokeShutdown();
            dispatcherThread.Join();
            Dispatcher = null;
        }

        public object Invoke(Delegate method, params object[] args) {
            return Dispatcher.Invoke(method, args);
        }

        public DispatcherOperation BeginInvoke(Delegate method, params object[] args) {
            return Dispatcher.BeginInvoke(method, args);
        }

        public void DispatcherThread() {
            if (!IsWindows) {
                dispatcherReady.Set();
                stopRequested.WaitOne();
                return;
            }

            // Reading CurrentDispatcher on this thread creates the Dispatcher bound to it, which
            // is why it is read here rather than in Start.
            Dispatcher = Dispatcher.CurrentDispatcher;

            if (apartmentState == ApartmentState.STA) {
                RunWithMessageWindow();
            } else {
                dispatcherReady.Set();
                Dispatcher.Run();
            }
        }

        /// <summary>
        /// Kept out of DispatcherThread so that only Windows loads PresentationCore (HwndSource).
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void RunWithMessageWindow() {
            // The window is built with default parameters only to receive messages, and the hook
            // sees each one. Handle is assigned before dispatcherReady is set so that Start's
            // caller can read it.
            var messageSpy = new HwndSource(default(HwndSourceParameters));
            messageSpy.AddHook(WndProc);
            Handle = messageSpy.Handle;
            dispatcherReady.Set();
            Dispatcher.Run();
            messageSpy.Dispose();
        }

        protected IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) {
            OnMessage(this, new EventArgs<Message>(Message.Create(hwnd, msg, wParam, lParam)));
            // This returns zero and leaves handled false, so the window still does its default
            // processing after the handlers run.
            return IntPtr.Zero;
        }

        private void Initialize(string name, ApartmentState apartment) {
            // Both events are auto-reset, so each Set releases a single wait: one per Start, or
            // one per Stop when not on Windows.
            dispatcherReady = new AutoResetEvent(false);
            stopRequested = new AutoResetEvent(false);
            this.name = name;
            apartmentState = apartment;
        }

        private static bool IsWindows {
            get { return Environment.OSVersion.Platform == PlatformID.Win32NT; }
        }

        private string GetTypeDefinition(Type type) {
            if (type.IsGenericType) {
                // This cuts the arity suffix from the name, so "List`1" becomes "List", and then
                // recurses into each generic argument.
                var typeDefinition = type.Name.Substring(0, type.Name.IndexOf("`", StringComparison.Ordinal));
                var genericArguments = type.GetGenericArguments().Select(GetTypeDefinition).ToArray();
                var genericType = string.Join(",", genericArguments);
                return string.Format("{0}<{1}>", typeDefinition, genericType);
            } 
            
            return type.Name;
        }
    }
}
