/*
 * Pairs a SendOrPostCallback with its state and a ManualResetEvent. CallBack runs the method and
 * then sets the event, so a thread waiting on AsyncWaitHandle is released only after the call
 * returns, and the event stays set afterwards.
 */
using System;
using Microsoft.Win32.SafeHandles;
using System.Threading;
using System.Security.Permissions;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Security;

namespace SolbeVex.Common.Threading {
    [Serializable]
    class WorkItem {
        public System.Threading.WaitHandle AsyncWaitHandle {
            get {
                return m_AsyncWaitHandle;
            }

        }

        private Object m_State;
        private SendOrPostCallback m_Method;

        private ManualResetEvent m_AsyncWaitHandle;

        internal WorkItem(SendOrPostCallback method, Object state) {
            m_Method = method;
            m_State = state;
            m_AsyncWaitHandle = new ManualResetEvent(false);
        }

        internal void CallBack() {
            m_Method(m_State);
            m_AsyncWaitHandle.Set();
        }
    }
}
