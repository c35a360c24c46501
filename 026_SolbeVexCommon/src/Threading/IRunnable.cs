using System;

namespace SolbeVex.Common.Threading
{
    ///<summary>Interface for runnable objects</summary>
    public interface IRunnable
    {
        ///<summary>Event raised when the runnable object has been started</summary>
        event EventHandler Started;

        ///<summary>Event raised when the runnable object has been stopped</summary>
        event EventHandler Stopped;

        ///<summary>Timeout elapsed event</summary>
        event EventHandler TimeoutElapsed;

        ///<summary>Maximum time to wait for inner operation to complete</summary>
        TimeSpan LockTimeout { get; set; }

        ///<summary>Gets or sets the name of this object</summary>
        string Name { get; set; }

        ///<summary>The timeout to trigger shutdown</summary>
        TimeSpan Timeout { get; set; }

        ///<summary>Whether the object is running</summary>
        bool IsRunning { get; }

        ///<summary>Start execution</summary>
        void Start();

        ///<summary>Stop execution</summary>
        void Stop();
    }
}
